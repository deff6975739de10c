// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here, no Linux target):
// the BlazorWebView view, its RootComponent entries and the AddMauiBlazorWebView registration.
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public RootComponentsCollection RootComponents { get; } = new();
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
