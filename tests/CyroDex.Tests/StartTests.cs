/*
 * Checks the startup wiring that MauiProgram.CreateMauiApp builds, with each test creating its own
 * app. The first test uses reflection on the routed pages to check that every injected service
 * resolves and that the orchestrator is scoped. Other tests check that the window hosts a
 * BlazorWebView rooted at Routes and that bUnit rendering of Routes shows each page in the layout
 * after navigation. The last test checks that ShowAsync serves the host page, the WebSocket bridge
 * script and blazor.webview.js over HTTP.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Bunit;
using CyroDex.Core.Interfaces;
using CyroDex.Maui;
using CyroDex.Maui.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace CyroDex.Tests;

public class StartTests
{
    /// <summary>
    /// The cast chain expects the window's page to be a ContentPage whose Content is the
    /// BlazorWebView. Any other shape throws InvalidCastException.
    /// </summary>
    private static BlazorWebView WindowView(IServiceProvider services) =>
        (BlazorWebView)((ContentPage)((Window)services.GetRequiredService<IApplication>().CreateWindow(null)).Page!).Content;

    [Fact]
    public void CreateMauiApp_resolves_every_service_the_pages_inject()
    {
        var services = MauiProgram.CreateMauiApp().Services;
        // Gathers the [Inject] property types of every type with a route in the assembly that
        // holds Home, plus the two types the settings page needs, with duplicates removed.
        var injected = typeof(CyroDex.UI.Pages.Home).Assembly.GetTypes()
            .Where(t => t.GetCustomAttribute<RouteAttribute>() != null)
            .SelectMany(t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(p => p.GetCustomAttribute<InjectAttribute>() != null)
            .Select(p => p.PropertyType)
            .Concat([typeof(ISettingsService), typeof(CyroDex.Data.Providers.AiProviderFactory)]) // AiSettings
            .Distinct().ToList();
        // Guards against the reflection finding nothing, which would let the resolve loop pass
        // vacuously.
        Assert.Contains(typeof(IChatOrchestratorService), injected);

        using var first = services.CreateScope();
        using var second = services.CreateScope();
        foreach (var type in injected)
            Assert.NotNull(first.ServiceProvider.GetRequiredService(type));
        // Resolving twice in one scope gives the same orchestrator, and another scope gives a
        // different one, so it is registered as scoped.
        var orchestrator = first.ServiceProvider.GetRequiredService<IChatOrchestratorService>();
        Assert.Same(orchestrator, first.ServiceProvider.GetRequiredService<IChatOrchestratorService>());
        Assert.NotSame(orchestrator, second.ServiceProvider.GetRequiredService<IChatOrchestratorService>());
    }

    [Fact]
    public void The_window_shows_Routes_at_app_from_the_host_page()
    {
        var view = WindowView(MauiProgram.CreateMauiApp().Services);

        Assert.Equal("wwwroot/index.html", view.HostPage);
        // The relative HostPage must exist as a file in the test output folder.
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, view.HostPage)));
        var root = Assert.Single(view.RootComponents);
        Assert.Equal(("#app", typeof(Routes)), (root.Selector, root.ComponentType));
    }

    [Fact]
    public void Routes_renders_each_page_inside_MainLayout()
    {
        using var scope = MauiProgram.CreateMauiApp().Services.CreateScope();
        using var context = new BunitContext();
        // Loose mode makes JS calls that are not set up return defaults instead of failing the
        // render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // The fallback provider lets the pages resolve the app's own services inside the bUnit
        // context.
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var routes = context.Render<Routes>();
        var navigation = context.Services.GetRequiredService<NavigationManager>();

        foreach (var (path, link, heading) in new[]
        {
            ("/", "Home", "Welcome to CyroDex"),
            ("/connections", "Connections", "Database Connections"),
            ("/ai-settings", "AI Settings", "AI Settings"),
            ("/migrate", "Migrate", "Migration Workspace"),
        })
        {
            navigation.NavigateTo(path);
            // Rendering after NavigateTo is asynchronous, so the checks are retried for up to 20
            // seconds.
            routes.WaitForAssertion(() =>
            {
                // Every page must keep all four nav links, and the one marked active must match
                // the current path.
                Assert.Equal(4, routes.FindAll(".app-shell .app-nav a").Count);
                Assert.Equal(link, routes.Find(".app-nav a.active").TextContent);
                Assert.Equal(heading, routes.Find("main.app-body h2").TextContent);
            }, TimeSpan.FromSeconds(20));
        }
    }

    [Fact]
    public async Task The_shown_view_serves_the_host_page_with_the_bridge_and_blazor_webview_js()
    {
        var services = MauiProgram.CreateMauiApp().Services;
        // Port 0 makes the system pick a free loopback port, which is released again so ShowAsync
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        await using var app = await WindowView(services).ShowAsync(services, url);
        using var http = new HttpClient { BaseAddress = new Uri(url) };

        var page = await http.GetStringAsync("/connections");
        Assert.Contains("<div id=\"app\">", page);
        // Singleline mode lets the pattern span lines. The WebSocket bridge to /_bridge must
        // appear before the blazor.webview.js script tag.
        Assert.Matches("(?s)new WebSocket.*/_bridge.*<script src=\"_framework/blazor.webview.js\"", page);
        var script = await http.GetAsync("/_framework/blazor.webview.js");
        Assert.Equal("text/javascript", script.Content.Headers.ContentType?.MediaType);
        Assert.Contains("window.external", await script.Content.ReadAsStringAsync());
        // A path with no matching file returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/missing.png")).StatusCode);
    }
}
