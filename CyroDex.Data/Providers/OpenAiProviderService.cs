/*
 * Serves both OpenAI and Azure OpenAI, and ProviderType decides the URL in ChatRequest and the key
 * header in Authorize. Both send and stream build their body through ChatRequest, so every chat
 * call is authorized the same way. Send reads the first choice of a single completion. Stream
 * reads server-sent events until the [DONE] marker.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using CyroDex.Core.Enums;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Chat;

namespace CyroDex.Data.Providers;

/// <summary>
/// OpenAI's chat completions API; also Azure OpenAI, whose URL names the deployment (ModelId) under
/// the resource Endpoint and whose key goes in the api-key header instead of a Bearer token.
/// </summary>
public class OpenAiProviderService : IAiProviderService
{
    /// <summary>
    /// Sent as the api-version query value on Azure chat URLs only.
    /// </summary>
    private const string AzureApiVersion = "2024-10-21";

    /// <summary>
    /// For plain OpenAI the key is checked with an authorized GET of the model list. AcceptsAsync
    /// gives false on any refusal or connection failure.
    /// </summary>
    public Task<bool> ValidateApiKeyAsync(AiProviderConfig config) => ProviderHttp.AcceptsAsync(
        config.ProviderType == AiProviderType.AzureOpenAI
            // An Azure key belongs to a resource, so a one-token chat call on the deployment checks it.
            ? ChatRequest(config, ProviderHttp.SystemAndUser("Reply with OK.", "OK"), false, 1)
            : Authorize(config, new HttpRequestMessage(HttpMethod.Get, $"{ProviderHttp.BaseUrl(config)}/models")));

    public async Task<string> SendMessageAsync(AiProviderConfig config, List<ChatMessage> messages)
    {
        using var doc = await ProviderHttp.SendForJsonAsync(ChatRequest(config, messages, false));
        // Only the first choice is read, and null content becomes "".
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
    }

    public Task<string> SendMessageAsync(AiProviderConfig config, string systemPrompt, string userMessage) =>
        SendMessageAsync(config, ProviderHttp.SystemAndUser(systemPrompt, userMessage));

    public async IAsyncEnumerable<string> StreamMessageAsync(AiProviderConfig config, List<ChatMessage> messages, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var data in ProviderHttp.ReadEventDataAsync(ChatRequest(config, messages, true), cancellationToken))
        {
            // The end marker is not JSON, so it must be checked before parsing, or
            // JsonDocument.Parse would throw on it.
            if (data == "[DONE]") yield break;
            using var doc = JsonDocument.Parse(data);
            // Azure's first event carries content-filter results with no choices.
            var choices = doc.RootElement.GetProperty("choices");
            // Chunks with no choices are skipped, and so are deltas that have no content property
            // or have empty content.
            if (choices.GetArrayLength() > 0 && choices[0].GetProperty("delta").TryGetProperty("content", out var content)
                && content.GetString() is { Length: > 0 } piece)
                yield return piece;
        }
    }

    private static HttpRequestMessage ChatRequest(AiProviderConfig config, List<ChatMessage> messages, bool stream, int? maxTokens = null)
    {
        // Azure gives Endpoint followed by /openai/deployments/{ModelId}/chat/completions with the
        // api-version query. Plain OpenAI appends /chat/completions to its base URL.
        var url = config.ProviderType == AiProviderType.AzureOpenAI
            ? $"{ProviderHttp.BaseUrl(config)}/openai/deployments/{config.ModelId}/chat/completions?api-version={AzureApiVersion}"
            : $"{ProviderHttp.BaseUrl(config)}/chat/completions";
        // max_tokens is null unless a limit is given, and the null is left out of the body. So
        // only the Azure key check sends a limit, which is 1. The model field is sent for Azure as
        // well.
        return Authorize(config, ProviderHttp.Post(url, new
        {
            model = config.ModelId,
            messages = messages.Select(m => new { role = ProviderHttp.Role(m.Role), content = m.Content }),
            stream,
            max_tokens = maxTokens
        }));
    }

    private static HttpRequestMessage Authorize(AiProviderConfig config, HttpRequestMessage request)
    {
        // Azure takes the raw key in an api-key header, and every other provider gets a Bearer
        // Authorization header.
        if (config.ProviderType == AiProviderType.AzureOpenAI)
            request.Headers.Add("api-key", config.ApiKey);
        else
            request.Headers.Authorization = new("Bearer", config.ApiKey);
        return request;
    }
}
