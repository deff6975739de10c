/*
 * Lists the AI services a provider can be; OpenAI is the zero value.
 */
namespace CyroDex.Core.Enums;

public enum AiProviderType
{
    OpenAI,
    Anthropic,
    AzureOpenAI,
    Ollama
}
