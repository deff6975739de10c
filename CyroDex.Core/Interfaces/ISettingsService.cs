/*
 * Defines stored settings for AI provider configs, saved database connections and assistance
 * documents. Each kind is listed, saved and deleted by Guid id.
 */
using CyroDex.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyroDex.Core.Interfaces;

public interface ISettingsService
{
    Task<List<AiProviderConfig>> GetAiProvidersAsync();
    Task SaveAiProviderAsync(AiProviderConfig config);
    Task DeleteAiProviderAsync(Guid id);
    /// <summary>
    /// Nullable, so callers must handle there being no active provider.
    /// </summary>
    Task<AiProviderConfig?> GetActiveAiProviderAsync();
    /// <summary>
    /// Marks one stored provider, chosen by id, as the active one.
    /// </summary>
    Task SetActiveAiProviderAsync(Guid id);
    
    Task<List<DatabaseConnection>> GetSavedConnectionsAsync();
    Task SaveConnectionAsync(DatabaseConnection connection);
    Task DeleteConnectionAsync(Guid id);
    
    Task<List<AssistanceDocument>> GetAssistanceDocumentsAsync();
    Task SaveAssistanceDocumentAsync(AssistanceDocument document);
    Task DeleteAssistanceDocumentAsync(Guid id);
}
