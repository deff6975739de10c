// Stand-in for the native web view behind Microsoft.AspNetCore.Components.WebView.Maui's
// BlazorWebView: a browser tab takes its place. The host page gets a few lines of script that carry
// blazor.webview.js's window.external messages over a WebSocket.
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class BrowserWebViewManager(IServiceProvider services, Uri baseUri, string hostPage)
    : WebViewManager(services, Dispatcher.CreateDefault(), baseUri,
        new CompositeFileProvider(new PhysicalFileProvider(Path.GetDirectoryName(hostPage)!),
            new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "blazorwebview"))), new JSComponentConfigurationStore(), Path.GetFileName(hostPage))
{
    private const string Bridge = """
        <script>
        (() => {
            let socket, receive;
            window.external = { sendMessage: m => socket.send(m), receiveMessage: f => receive = f };
            addEventListener('DOMContentLoaded', () => {
                socket = new WebSocket(location.origin.replace('http', 'ws') + '/_bridge');
                socket.onmessage = e => receive(e.data);
                socket.onopen = () => Blazor.start();
            });
        })();
        </script>

        """;

    private readonly Uri _baseUri = baseUri;
    private Channel<string> _outbox = Channel.CreateUnbounded<string>();

    /// <summary>Answers a request from the tab with what the web view would load for it.</summary>
    public async Task ServeAsync(HttpContext context)
    {
        var uri = new Uri(_baseUri, context.Request.Path.Value!.TrimStart('/')).AbsoluteUri;
        if (!TryGetResponseContent(uri, !Path.HasExtension(uri), out var status, out _, out var content, out var headers))
        {
            context.Response.StatusCode = 404;
            return;
        }
        context.Response.StatusCode = status;
        foreach (var (name, value) in headers)
            context.Response.Headers[name] = value;
        if (context.Response.ContentType?.StartsWith("text/html") == true)
        {
            var page = await new StreamReader(content).ReadToEndAsync();
            context.Response.Headers.ContentLength = null;
            await context.Response.WriteAsync(page.Replace("<script src=\"_framework/blazor.webview.js\"", Bridge + "<script src=\"_framework/blazor.webview.js\""));
        }
        else
            await content.CopyToAsync(context.Response.Body);
    }

    /// <summary>Carries messages between the tab's window.external and the manager.</summary>
    public async Task ConnectAsync(HttpContext context)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var outbox = _outbox = Channel.CreateUnbounded<string>();
        var sending = Task.Run(async () =>
        {
            await foreach (var message in outbox.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default);
        });
        var buffer = new byte[64 * 1024];
        var received = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, default);
            if (result.MessageType == WebSocketMessageType.Close)
                break;
            received.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            MessageReceived(_baseUri, Encoding.UTF8.GetString(received.ToArray()));
            received.SetLength(0);
        }
        outbox.Writer.Complete();
        await sending;
    }

    /// <summary>
    /// The real manager navigates its native web view; this one only prints the address, and a
    /// browser tab has to be opened on it by hand.
    /// </summary>
    protected override void NavigateCore(Uri absoluteUri) => Console.WriteLine($"CyroDex: open {absoluteUri} in a browser");

    /// <summary>
    /// Messages go to the outbox that the latest tab's socket reads, instead of to a native web
    /// view.
    /// </summary>
    protected override void SendMessage(string message) => _outbox.Writer.TryWrite(message);
}
