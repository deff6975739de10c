/*
 * Builds Messages API requests from a chat history and reads the replies, either whole or as a
 * stream, through the shared ProviderHttp helpers. MessagesRequest builds the same body for
 * sending and streaming, and only the stream flag differs. Every request, including the key check,
 * passes through Authorize for its key and version headers. A streamed reply arrives as
 * server-sent events, and each data field is parsed as its own JSON object.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Chat;

namespace CyroDex.Data.Providers;

/// <summary>
/// Anthropic's Messages API. System messages go into the top-level system field, the rest into
/// messages from the first user message on, as the API refuses a list that starts otherwise.
/// </summary>
public class AnthropicProviderService : IAiProviderService
{
    /// <summary>
    /// Sent by Authorize as the anthropic-version header on every request.
    /// </summary>
    private const string ApiVersion = "2023-06-01";
    /// <summary>
    /// Sent as max_tokens on every messages request, so each reply is capped at this many tokens.
    /// </summary>
    private const int MaxTokens = 4096;

    /// <summary>
    /// The key is checked with an authorized GET of the model list. AcceptsAsync gives false both
    /// for a refused key and for a host it cannot reach, so the caller cannot tell the two apart.
    /// </summary>
    public Task<bool> ValidateApiKeyAsync(AiProviderConfig config) =>
        ProviderHttp.AcceptsAsync(Authorize(config, new HttpRequestMessage(HttpMethod.Get, $"{ProviderHttp.BaseUrl(config)}/v1/models")));

    public async Task<string> SendMessageAsync(AiProviderConfig config, List<ChatMessage> messages)
    {
        using var doc = await ProviderHttp.SendForJsonAsync(MessagesRequest(config, messages, false));
        // The content array can hold blocks of other types, and only text blocks are kept. They
        // are joined with no separator, so blocks "Hel" and "lo" give "Hello", and an array with
        // no text block gives "".
        return string.Concat(doc.RootElement.GetProperty("content").EnumerateArray()
            .Where(b => b.GetProperty("type").GetString() == "text")
            .Select(b => b.GetProperty("text").GetString()));
    }

    public Task<string> SendMessageAsync(AiProviderConfig config, string systemPrompt, string userMessage) =>
        SendMessageAsync(config, ProviderHttp.SystemAndUser(systemPrompt, userMessage));

    public async IAsyncEnumerable<string> StreamMessageAsync(AiProviderConfig config, List<ChatMessage> messages, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var data in ProviderHttp.ReadEventDataAsync(MessagesRequest(config, messages, true), cancellationToken))
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            // Event types not named here are skipped. A content_block_delta whose delta has no
            // text property is skipped too, through the when clause.
            switch (root.GetProperty("type").GetString())
            {
                case "content_block_delta" when root.GetProperty("delta").TryGetProperty("text", out var text):
                    yield return text.GetString() ?? "";
                    break;
                case "message_stop":
                    // Ends the enumeration without waiting for the server to close the stream,
                    // which disposes the response held in ReadLinesAsync.
                    yield break;
                case "error":
                    // The stream already began with a success status, so SendAsync did not throw,
                    // and an error can only show up here as an event.
                    throw new HttpRequestException(ProviderHttp.ErrorMessage(data));
            }
        }
    }

    private static HttpRequestMessage MessagesRequest(AiProviderConfig config, List<ChatMessage> messages, bool stream)
    {
        // System messages "A" and "B" become "A\n\nB". When there are none, system is set to null,
        // and the serializer options leave null fields out, so the body has no system field at
        // all.
        var system = string.Join("\n\n", messages.Where(m => m.Role == ChatRole.System).Select(m => m.Content));
        return Authorize(config, ProviderHttp.Post($"{ProviderHttp.BaseUrl(config)}/v1/messages", new
        {
            model = config.ModelId,
            max_tokens = MaxTokens,
            system = system.Length > 0 ? system : null,
            messages = messages.Where(m => m.Role != ChatRole.System).SkipWhile(m => m.Role != ChatRole.User).Select(m => new { role = ProviderHttp.Role(m.Role), content = m.Content }),
            stream
        }));
    }

    private static HttpRequestMessage Authorize(AiProviderConfig config, HttpRequestMessage request)
    {
        request.Headers.Add("x-api-key", config.ApiKey);
        request.Headers.Add("anthropic-version", ApiVersion);
        return request;
    }
}
