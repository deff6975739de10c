namespace CyroDex.Core.Services;

/// <summary>
/// Estimates token counts for AI models.
/// Uses a conservative estimation approach (roughly 4 chars per token).
/// </summary>
public static class TokenEstimator
{
    private const double CharsPerToken = 4.0;
    
    /// <summary>
    /// Estimates the token count for a string.
    /// </summary>
    public static int EstimateTokens(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        
        // Conservative estimate: ~4 characters per token
        // For JSON and code, it's often closer to 3-4 chars per token
        return (int)Math.Ceiling(text.Length / CharsPerToken) + 10; // +10 for message overhead
    }
    
    /// <summary>
    /// Estimates tokens for multiple strings (e.g., system + user messages).
    /// </summary>
    public static int EstimateTokens(params string[] texts)
    {
        // Each string adds its own +10 overhead.
        return texts.Sum(EstimateTokens);
    }
    
    /// <summary>
    /// Gets the known token limit for a model.
    /// </summary>
    public static int GetModelLimit(string modelId)
    {
        if (string.IsNullOrEmpty(modelId))
            return ModelTokenLimits["default"];
            
        // Exact match first
        if (ModelTokenLimits.TryGetValue(modelId, out var limit))
            return limit;
        
        // Try prefix matching for model families
        foreach (var kvp in ModelTokenLimits)
        {
            // Entries are checked in dictionary order, so "gpt-4o-2024" can match "gpt-4o" before
            // "gpt-4". Reordering the entries can change which limit is returned.
            if (modelId.StartsWith(kvp.Key, StringComparison.OrdinalIgnoreCase))
                return kvp.Value;
        }
        
        return ModelTokenLimits["default"];
    }
    
    /// <summary>
    /// Calculates available tokens for content after system prompt and expected response.
    /// </summary>
    public static int GetAvailableContentTokens(string modelId, int systemPromptTokens, int reserveForResponse = 4000)
    {
        var modelLimit = GetModelLimit(modelId);
        // The result can be zero or negative for small models, for example 8192 - 5000 - 4000.
        return modelLimit - systemPromptTokens - reserveForResponse;
    }
    
    /// <summary>
    /// Checks if content would exceed the model's limit with a buffer.
    /// </summary>
    public static bool ExceedsLimit(string text, string modelId, int bufferTokens = 4000)
    {
        var tokens = EstimateTokens(text);
        var limit = GetModelLimit(modelId);
        return (tokens + bufferTokens) > limit;
    }
    
    /// <summary>
    /// Truncates text to fit within a token limit.
    /// </summary>
    public static string TruncateToTokenLimit(string text, int maxTokens)
    {
        var estimated = EstimateTokens(text);
        if (estimated <= maxTokens) return text;
        
        // Calculate approximate character limit; a budget of about twelve tokens or less keeps none
        var charLimit = Math.Max(0, (int)(maxTokens * CharsPerToken) - 50); // Leave room for truncation message
        
        if (text.Length <= charLimit) return text;
        
        // Find a good break point (end of line)
        var truncated = text.Substring(0, charLimit);
        var lastNewline = truncated.LastIndexOf('\n');
        // The text is cut back to a line break only if that keeps more than 80% of the characters.
        if (lastNewline > charLimit * 0.8) // Only if it doesn't lose too much
        {
            truncated = truncated.Substring(0, lastNewline);
        }
        
        // The marker is added after the cut, so the result can go a little past charLimit.
        return truncated + "\n\n[... truncated for token limit ...]";
    }
    
    /// <summary>
    /// Known token limits for common models.
    /// </summary>
    public static readonly Dictionary<string, int> ModelTokenLimits = new()
    {
        // OpenAI models
        { "gpt-4o", 128000 },
        { "gpt-4o-mini", 128000 },
        { "gpt-4-turbo", 128000 },
        { "gpt-4", 8192 },
        { "gpt-3.5-turbo", 16385 },
        { "gpt-3.5-turbo-16k", 16385 },
        
        // Anthropic models
        { "claude-3-opus", 200000 },
        { "claude-3-sonnet", 200000 },
        { "claude-3-haiku", 200000 },
        { "claude-2", 100000 },
        
        // Default
        { "default", 8000 }
    };
}
