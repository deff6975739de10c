/*
 * Defines a stateful chat about mapping a source schema onto a target. InitializeConversationAsync
 * seeds the chat with both schemas. Later messages and decisions build on ConversationHistory and
 * CurrentPlan. The two events report each new message and each plan change.
 */
using CyroDex.Core.Enums;
using CyroDex.Core.Models.Chat;
using CyroDex.Core.Models.Mapping;
using CyroDex.Core.Models.Schema;

namespace CyroDex.Core.Interfaces;

public interface IChatOrchestratorService
{
    Task InitializeConversationAsync(DatabaseSchema sourceSchema, DatabaseSchema targetSchema);
    Task<ChatMessage> SendUserMessageAsync(string message);
    IAsyncEnumerable<string> StreamUserMessageAsync(string message);
    Task<List<TableMapping>> GetCurrentMappingsAsync();
    Task ApplyUserDecisionAsync(string decision, object context);
    Task ResetConversationAsync();
    
    event EventHandler<ChatMessage> OnMessageReceived;
    event EventHandler<MigrationPlan> OnPlanUpdated;
    
    List<ChatMessage> ConversationHistory { get; }
    /// <summary>
    /// Nullable, so callers must handle there being no plan yet.
    /// </summary>
    MigrationPlan? CurrentPlan { get; }
}
