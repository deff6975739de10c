using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Chat;

namespace CyroDex.Data.Providers;

/// <summary>
/// What the three provider services share: one HttpClient, the base URL, role names, JSON bodies,
/// and error replies turned into exceptions that carry the API's own message.
/// </summary>
internal static class ProviderHttp
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// The config's Endpoint when set, else the provider type's default, without a trailing slash.
    /// </summary>
    public static string BaseUrl(AiProviderConfig config) =>
        (string.IsNullOrWhiteSpace(config.Endpoint) ? config.DefaultEndpoint : config.Endpoint).TrimEnd('/');

    public static string Role(ChatRole role) => role switch
    {
        ChatRole.Assistant => "assistant",
        ChatRole.System => "system",
        _ => "user"
    };

    public static List<ChatMessage> SystemAndUser(string systemPrompt, string userMessage) =>
    [
        new() { Role = ChatRole.System, Content = systemPrompt },
        new() { Role = ChatRole.User, Content = userMessage }
    ];

    public static HttpRequestMessage Post(string url, object body) =>
        new(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: Options) };

    /// <summary>
    /// Sends the request and returns the response once its headers are in; a reply with an error
    /// status throws HttpRequestException with the message from the API's error JSON.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.IsSuccessStatusCode) return response;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        response.Dispose();
        throw new HttpRequestException(ErrorMessage(body) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}: {body}", null, response.StatusCode);
    }

    public static async Task<JsonDocument> SendForJsonAsync(HttpRequestMessage request)
    {
        using var response = await SendAsync(request);
        return await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
    }

    /// <summary>
    /// True when the API accepts the request; false on a refusal or when it cannot be reached.
    /// </summary>
    public static async Task<bool> AcceptsAsync(HttpRequestMessage request)
    {
        try
        {
            using var response = await SendAsync(request);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The non-empty lines of a streamed reply as they arrive.
    /// </summary>
    public static async IAsyncEnumerable<string> ReadLinesAsync(HttpRequestMessage request, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await SendAsync(request, cancellationToken);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // A line already buffered is returned without looking at the token, so check it here.
            cancellationToken.ThrowIfCancellationRequested();
            if (line.Length > 0) yield return line;
        }
    }

    /// <summary>
    /// The data fields of a server-sent event stream.
    /// </summary>
    public static async IAsyncEnumerable<string> ReadEventDataAsync(HttpRequestMessage request, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var line in ReadLinesAsync(request, cancellationToken))
            if (line.StartsWith("data:")) yield return line[5..].Trim();
    }

    /// <summary>
    /// The message of an error JSON: OpenAI, Azure and Anthropic nest it as error.message, Ollama
    /// gives error as a string. Null when the body is not such JSON.
    /// </summary>
    public static string? ErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var error = doc.RootElement.GetProperty("error");
            return error.ValueKind == JsonValueKind.String ? error.GetString() : error.GetProperty("message").GetString();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
