/*
 * Defines the calls for talking to an AI provider. Each call takes the provider config, so an
 * implementation need not keep one between calls. A reply comes back whole, built from either a
 * message list or a system prompt plus user text, or it is streamed as string pieces that can be
 * cancelled.
 */
using CyroDex.Core.Models;
using CyroDex.Core.Models.Chat;

namespace CyroDex.Core.Interfaces;

public interface IAiProviderService
{
    Task<bool> ValidateApiKeyAsync(AiProviderConfig config);
    Task<string> SendMessageAsync(AiProviderConfig config, List<ChatMessage> messages);
    Task<string> SendMessageAsync(AiProviderConfig config, string systemPrompt, string userMessage);
    IAsyncEnumerable<string> StreamMessageAsync(AiProviderConfig config, List<ChatMessage> messages, CancellationToken cancellationToken = default);
}
