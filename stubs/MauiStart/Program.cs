// Stand-in for MAUI's platform start (Platforms/*, no Linux target): creates the MauiApp, its
// application and first window as a platform would, and shows the window page's BlazorWebView in a
// browser tab at the address given with --urls.
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

var urls = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5000";
var mauiApp = CyroDex.Maui.MauiProgram.CreateMauiApp();
var window = (Window)mauiApp.Services.GetRequiredService<IApplication>().CreateWindow(null);
var view = (BlazorWebView)((ContentPage)window.Page!).Content;
var app = await view.ShowAsync(mauiApp.Services, urls);
await app.WaitForShutdownAsync();
