/*
 * Maps a provider type to a newly built provider service on every call; the config overload reads
 * only the config's provider type and delegates.
 */
using CyroDex.Core.Enums;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;

namespace CyroDex.Data.Providers;

/// <summary>
/// Factory for creating AI provider services
/// </summary>
public class AiProviderFactory
{
    public IAiProviderService GetProvider(AiProviderType providerType)
    {
        // OpenAI and AzureOpenAI both yield OpenAiProviderService; any unlisted value throws
        // NotSupportedException.
        return providerType switch
        {
            AiProviderType.Anthropic => new AnthropicProviderService(),
            AiProviderType.OpenAI => new OpenAiProviderService(),
            AiProviderType.AzureOpenAI => new OpenAiProviderService(),
            AiProviderType.Ollama => new OllamaProviderService(),
            _ => throw new NotSupportedException($"AI provider {providerType} is not supported")
        };
    }

    public IAiProviderService GetProvider(AiProviderConfig config)
    {
        // Other config settings play no part in which service is built.
        return GetProvider(config.ProviderType);
    }
}
