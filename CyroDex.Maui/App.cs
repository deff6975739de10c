/*
 * Starts the app and sets up its services. MauiProgram.CreateMauiApp builds the host: it names App
 * as the application, registers two font aliases, adds Blazor WebView support and maps the core
 * interfaces to the data-layer services. App then shows a MainPage. Routes sends Blazor navigation
 * to the pages found in this assembly and in the assembly that holds Home, and wraps each page in
 * MainLayout. _Imports renders nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;

namespace CyroDex.Maui
{
    public partial class App : global::Microsoft.Maui.Controls.Application
    {
        public App()
        {
            // InitializeComponent runs first so the page is created after the application object
            // is set up.
            this.InitializeComponent();

            // A new MainPage is created each time App is constructed. It is the root page the
            // window shows.
            MainPage = new MainPage();
        }
    }
}
namespace CyroDex.Maui
{
    public partial class MainPage : global::Microsoft.Maui.Controls.ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}
namespace CyroDex.Maui
{
    public static class MauiProgram
    {
        /// <summary>
        /// Called once at startup. Every lookup through the built app's service provider depends on
        /// the registrations made here.
        /// </summary>
        public static global::Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
        {
            var builder = global::Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that styles use as the font family, so
                    // renaming it breaks any style that refers to it.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });

            // Adds the services that a BlazorWebView needs to host Razor components.
            builder.Services.AddMauiBlazorWebView();

            // A singleton is created once and then shared by every consumer, so any state it holds
            // is shared across the whole app.
            builder.Services.AddSingleton<CyroDex.Core.Interfaces.ISettingsService, CyroDex.Data.Services.SettingsService>();
            builder.Services.AddSingleton<CyroDex.Data.Services.DatabaseConnectionFactory>();
            builder.Services.AddSingleton<CyroDex.Data.Providers.AiProviderFactory>();
            // A transient service is created again on every resolve, so each consumer gets its own
            // instance.
            builder.Services.AddTransient<CyroDex.Data.Services.SqlServerConnectionService>();
            builder.Services.AddTransient<CyroDex.Data.Services.MySqlConnectionService>();
            builder.Services.AddTransient<CyroDex.Data.Services.PostgreSqlConnectionService>();
            builder.Services.AddTransient<CyroDex.Data.Services.SqliteConnectionService>();
            builder.Services.AddTransient<CyroDex.Data.Providers.OpenAiProviderService>();
            builder.Services.AddTransient<CyroDex.Data.Providers.AnthropicProviderService>();
            builder.Services.AddTransient<CyroDex.Data.Providers.OllamaProviderService>();
            builder.Services.AddTransient<CyroDex.Core.Interfaces.ISchemaAnalyzerService, CyroDex.Data.Services.SchemaAnalyzerService>();
            // A scoped service gives one instance for each dependency-injection scope, unlike the
            // transient services around it.
            builder.Services.AddScoped<CyroDex.Core.Interfaces.IChatOrchestratorService, CyroDex.Data.Services.ChatOrchestratorService>();
            builder.Services.AddTransient<CyroDex.Core.Interfaces.IMigrationService, CyroDex.Data.Services.MigrationService>();

            // Builds the app from the registrations above. Registrations added after this point
            // are not picked up.
            return builder.Build();
        }
    }
}
namespace CyroDex.Maui.Components
{
    public partial class Routes : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
#pragma warning disable
            // The router also scans this assembly, so routable pages in the UI library, such as
            // Home, can be reached by navigation.
            global::System.Collections.Generic.IEnumerable<global::System.Reflection.Assembly> additionalAssemblies = new global::System.Reflection.Assembly[] {
typeof(global::CyroDex.UI.Pages.Home).Assembly
};
            // Runs when a URL matches a route. It renders the page inside MainLayout unless the
            // page sets its own layout, then moves focus to the first h1.
            global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData> found = (global::Microsoft.AspNetCore.Components.RouteData routeData) => (__builder2) => {
__builder2.OpenComponent<global::Microsoft.AspNetCore.Components.RouteView>(4);
__builder2.AddComponentParameter(5, "RouteData", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(routeData));
__builder2.AddComponentParameter(6, "DefaultLayout", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(typeof(global::CyroDex.UI.Layout.MainLayout)));
__builder2.CloseComponent();
__builder2.AddMarkupContent(7, "\r\n        ");
__builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(8);
__builder2.AddComponentParameter(9, "RouteData", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(routeData));
__builder2.AddComponentParameter(10, "Selector", "h1");
__builder2.CloseComponent();
}
;
#pragma warning restore
            // The sequence numbers 0 to 3 are fixed literals. The renderer uses them to match tree
            // positions between renders, so they must stay unique and unchanged.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0);
            __builder.AddComponentParameter(1, nameof(global::Microsoft.AspNetCore.Components.Routing.Router.AppAssembly), global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(typeof(global::CyroDex.Maui.MauiProgram).Assembly));
            __builder.AddComponentParameter(2, nameof(global::Microsoft.AspNetCore.Components.Routing.Router.AdditionalAssemblies), global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(additionalAssemblies));
            __builder.AddAttribute(3, nameof(global::Microsoft.AspNetCore.Components.Routing.Router.Found), found);
            __builder.CloseComponent();
        }
    }
}
namespace CyroDex.Maui.Components
{
    public partial class _Imports : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Leaves the render tree empty, so this component never shows any output.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        }
    }
}
