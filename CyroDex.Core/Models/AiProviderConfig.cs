using CyroDex.Core.Enums;

namespace CyroDex.Core.Models;

/// <summary>
/// Configuration for an AI provider.
/// </summary>
public class AiProviderConfig
{
    /// <summary>
    /// A new Id is made for every instance, including ones built by deserializers before the stored
    /// value is set.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    
    /// <summary>
    /// The provider type.
    /// </summary>
    public AiProviderType ProviderType { get; set; }
    
    /// <summary>
    /// API key for the provider.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;
    
    /// <summary>
    /// Optional custom endpoint URL.
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;
    
    /// <summary>
    /// The selected model identifier.
    /// </summary>
    public string ModelId { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether this provider is currently active/selected.
    /// </summary>
    public bool IsActive { get; set; }
    
    /// <summary>
    /// When this configuration was created.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Gets the default endpoint for the provider.
    /// </summary>
    public string DefaultEndpoint => ProviderType switch
    {
        AiProviderType.OpenAI => "https://api.openai.com/v1",
        AiProviderType.Anthropic => "https://api.anthropic.com",
        AiProviderType.AzureOpenAI => string.Empty, // User must specify
        AiProviderType.Ollama => "http://localhost:11434",
        _ => string.Empty
    };
    
    /// <summary>
    /// Gets the available models for the provider.
    /// </summary>
    public string[] AvailableModels => ProviderType switch
    {
        AiProviderType.OpenAI => new[] { "gpt-4o-mini", "gpt-4o", "gpt-4-turbo", "gpt-4", "gpt-3.5-turbo" },
        AiProviderType.Anthropic => new[] { 
            "claude-sonnet-4-20250514", 
            "claude-3-5-sonnet-20241022",
            "claude-3-haiku-20240307"
        },
        AiProviderType.AzureOpenAI => new[] { "gpt-4", "gpt-4-turbo", "gpt-35-turbo" },
        AiProviderType.Ollama => new[] { 
            "llama3.2", 
            "llama3", 
            "mistral", 
            "codellama", 
            "mixtral",
            "llama2"
        },
        _ => Array.Empty<string>()
    };
}
