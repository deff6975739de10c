// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here, no Linux target):
// the BlazorWebView view, its RootComponent entries and the AddMauiBlazorWebView registration.
// In place of the native web view, Show serves the host page to a browser tab (BrowserWebViewManager).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public RootComponentsCollection RootComponents { get; } = new();

        /// <summary>
        /// Shows the view in a browser tab: serves the host page at <paramref name="url"/> with the
        /// app's <paramref name="services"/>; the returned app runs until stopped.
        /// </summary>
        public async Task<WebApplication> ShowAsync(IServiceProvider services, string url)
        {
            var hostPage = Path.Combine(AppContext.BaseDirectory, HostPage!);
            var manager = new BrowserWebViewManager(services, new Uri(url.TrimEnd('/') + "/"), hostPage);
            foreach (var component in RootComponents)
                await manager.Dispatcher.InvokeAsync(() => manager.AddRootComponentAsync(component.ComponentType!, component.Selector!, ParameterView.Empty));
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            app.UseWebSockets();
            app.Map("/_bridge", manager.ConnectAsync);
            app.Map("/{**path}", manager.ServeAsync);
            await app.StartAsync();
            manager.Navigate("/");
            return app;
        }
    }

    public class RootComponentsCollection : List<RootComponent> { }

    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            services.AddBlazorWebView();
            return services;
        }
    }
}
