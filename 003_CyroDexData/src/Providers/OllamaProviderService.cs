using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Chat;

namespace CyroDex.Data.Providers;

public class OllamaProviderService : IAiProviderService
{
    public Task<bool> ValidateApiKeyAsync(AiProviderConfig config) => throw new NotImplementedException();
    public Task<string> SendMessageAsync(AiProviderConfig config, List<ChatMessage> messages) => throw new NotImplementedException();
    public Task<string> SendMessageAsync(AiProviderConfig config, string systemPrompt, string userMessage) => throw new NotImplementedException();
    public IAsyncEnumerable<string> StreamMessageAsync(AiProviderConfig config, List<ChatMessage> messages, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
