/*
 * Sends a chat history to an Ollama server's chat endpoint and returns either one JSON reply or
 * the pieces of a line-by-line stream. Every message, system ones included, is passed in order
 * with its role name. No request carries an authentication header.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Chat;

namespace CyroDex.Data.Providers;

/// <summary>
/// Ollama's local chat API. It takes no key, so the key check only asks whether the server answers.
/// </summary>
public class OllamaProviderService : IAiProviderService
{
    public Task<bool> ValidateApiKeyAsync(AiProviderConfig config) =>
        ProviderHttp.AcceptsAsync(new HttpRequestMessage(HttpMethod.Get, $"{ProviderHttp.BaseUrl(config)}/api/tags"));

    public async Task<string> SendMessageAsync(AiProviderConfig config, List<ChatMessage> messages)
    {
        using var doc = await ProviderHttp.SendForJsonAsync(ChatRequest(config, messages, false));
        // A reply that is not streamed holds the whole answer in message.content, and a null value
        // becomes "".
        return doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "";
    }

    public Task<string> SendMessageAsync(AiProviderConfig config, string systemPrompt, string userMessage) =>
        SendMessageAsync(config, ProviderHttp.SystemAndUser(systemPrompt, userMessage));

    /// <summary>
    /// The stream is one JSON object a line; the last has done set to true.
    /// </summary>
    public async IAsyncEnumerable<string> StreamMessageAsync(AiProviderConfig config, List<ChatMessage> messages, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var line in ProviderHttp.ReadLinesAsync(ChatRequest(config, messages, true), cancellationToken))
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // Any line that carries an error property throws, even after some pieces have already
            // been yielded.
            if (root.TryGetProperty("error", out _)) throw new HttpRequestException(ProviderHttp.ErrorMessage(line));
            // Empty pieces are not yielded. A final line can carry content as well as done, so its
            // content is yielded before the stop check below.
            if (root.TryGetProperty("message", out var message) && message.GetProperty("content").GetString() is { Length: > 0 } piece)
                yield return piece;
            // Stops at the done line without reading on to the end of the response. A line with no
            // done property, or with done set to false, keeps the loop going.
            if (root.TryGetProperty("done", out var done) && done.GetBoolean()) yield break;
        }
    }

    private static HttpRequestMessage ChatRequest(AiProviderConfig config, List<ChatMessage> messages, bool stream) =>
        ProviderHttp.Post($"{ProviderHttp.BaseUrl(config)}/api/chat", new
        {
            model = config.ModelId,
            messages = messages.Select(m => new { role = ProviderHttp.Role(m.Role), content = m.Content }),
            stream
        });
}
