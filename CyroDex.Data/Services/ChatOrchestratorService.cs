/*
 * Runs one chat session about migrating data from a source database schema to a target schema. The
 * schemas, the loaded assistance documents, the message history and the migration plan are all
 * kept in instance state. InitializeConversationAsync must run first: it clears the history,
 * builds a system prompt sized to a token budget, asks the schema analyzer for mappings and
 * issues, and posts a welcome message. For each user turn, sent whole or streamed, the user
 * message is appended and a snapshot of the history goes to the active AI provider. The reply is
 * appended, tagged with a type by keyword matching, and may be passed back to the analyzer to
 * refine the mappings. ApplyUserDecisionAsync edits the plan directly from UI decisions, and
 * listeners follow changes through OnMessageReceived and OnPlanUpdated.
 */
using System.Text;
using CyroDex.Core.Enums;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Chat;
using CyroDex.Core.Models.Mapping;
using CyroDex.Core.Models.Schema;
using CyroDex.Core.Services;
using CyroDex.Data.Providers;

namespace CyroDex.Data.Services;

public class ChatOrchestratorService : IChatOrchestratorService
{
    private readonly ISettingsService _settingsService;
    private readonly ISchemaAnalyzerService _schemaAnalyzer;
    private readonly AiProviderFactory _aiProviderFactory;

    /// <summary>
    /// Set by InitializeConversationAsync and cleared by ResetConversationAsync. While either is
    /// null, the system prompt has no schema section and ProcessAiResponseForMappingChanges does
    /// nothing.
    /// </summary>
    private DatabaseSchema? _sourceSchema;
    private DatabaseSchema? _targetSchema;
    /// <summary>
    /// Loaded on each initialization but not cleared by ResetConversationAsync, so the last loaded
    /// set stays until the next initialization.
    /// </summary>
    private List<AssistanceDocument>? _assistanceDocuments;

    // Token budget for system prompt - leave room for conversation
    private const int SystemPromptTokenBudget = 80000;

    /// <summary>
    /// Raised for the welcome message and for every user, reply or error message added during a
    /// turn. It is not raised for the system prompt or for the system notes added by
    /// ApplyUserDecisionAsync, so those reach listeners only through ConversationHistory.
    /// </summary>
    public event EventHandler<ChatMessage>? OnMessageReceived;

    public event EventHandler<MigrationPlan>? OnPlanUpdated;

    /// <summary>
    /// Null before initialization and after a reset; ApplyUserDecisionAsync returns early and
    /// ProcessAiResponseForMappingChanges skips work while it is null.
    /// </summary>
    public MigrationPlan? CurrentPlan { get; private set; }

    /// <summary>
    /// The live list is exposed and is never replaced, only cleared. After initialization its first
    /// entry is the system prompt, which is sent to the provider with every request.
    /// </summary>
    public List<ChatMessage> ConversationHistory { get; } = new();

    public ChatOrchestratorService(
        ISettingsService settingsService,
        ISchemaAnalyzerService schemaAnalyzer,
        AiProviderFactory aiProviderFactory)
    {
        _settingsService = settingsService;
        _schemaAnalyzer = schemaAnalyzer;
        _aiProviderFactory = aiProviderFactory;
    }

    /// <summary>
    /// The schema fields and documents must be assigned before the prompt is built, because
    /// BuildTokenAwareSystemPrompt reads them rather than taking parameters.
    /// </summary>
    public async Task InitializeConversationAsync(DatabaseSchema sourceSchema, DatabaseSchema targetSchema)
    {
        _sourceSchema = sourceSchema;
        _targetSchema = targetSchema;

        // Load assistance documents
        _assistanceDocuments = await _settingsService.GetAssistanceDocumentsAsync();

        // Clear previous conversation
        ConversationHistory.Clear();

        // Create new migration plan
        CurrentPlan = new MigrationPlan
        {
            SourceConnectionId = sourceSchema.ConnectionId,
            TargetConnectionId = targetSchema.ConnectionId
        };

        // Add system prompt
        var systemPrompt = BuildTokenAwareSystemPrompt();
        // Added to history without raising OnMessageReceived, so listeners do not receive the
        // prompt text.
        var systemMessage = new ChatMessage
        {
            Role = ChatRole.System,
            Content = systemPrompt,
            MessageType = ChatMessageType.Text
        };
        ConversationHistory.Add(systemMessage);

        // Generate initial mapping suggestions
        var mappings = await _schemaAnalyzer.GenerateMappingSuggestionsAsync(sourceSchema, targetSchema);
        // The analyzer's list becomes the plan's list itself, and later decisions and refinements
        // change or replace it.
        CurrentPlan.TableMappings = mappings;

        // Analyze potential issues
        var issues = await _schemaAnalyzer.AnalyzePotentialIssuesAsync(sourceSchema, targetSchema, mappings);
        CurrentPlan.Issues = issues;

        // Create welcome message with analysis results
        var welcomeMessage = BuildWelcomeMessage(mappings, issues);
        ConversationHistory.Add(welcomeMessage);

        OnMessageReceived?.Invoke(this, welcomeMessage);
        // Both events fire only after the plan holds its mappings and issues, so handlers see a
        // complete plan.
        OnPlanUpdated?.Invoke(this, CurrentPlan);
    }

    /// <summary>
    /// Returns the assistant message that was added, or an apology or error message; failures of
    /// the provider call are reported as chat text rather than thrown.
    /// </summary>
    public async Task<ChatMessage> SendUserMessageAsync(string message)
    {
        // Add user message
        var userMessage = new ChatMessage
        {
            Role = ChatRole.User,
            Content = message,
            MessageType = ChatMessageType.Text
        };
        ConversationHistory.Add(userMessage);
        OnMessageReceived?.Invoke(this, userMessage);

        // Get active AI provider
        var activeProvider = await _settingsService.GetActiveAiProviderAsync();
        // With no active provider, an apology goes into history and is returned; no request is
        // made, and the user message stays in history.
        if (activeProvider == null)
        {
            var errorMessage = new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = "I'm sorry, but no AI provider is configured. Please configure an AI provider in the settings first.",
                MessageType = ChatMessageType.Text
            };
            ConversationHistory.Add(errorMessage);
            OnMessageReceived?.Invoke(this, errorMessage);
            return errorMessage;
        }

        // This call sits outside the try block, so an exception from GetProvider is not turned
        // into a chat message and reaches the caller.
        var provider = _aiProviderFactory.GetProvider(activeProvider);

        // Send message to AI
        var conversationHistoryCopy = ConversationHistory.ToList();
        // The catch covers both the provider call and the mapping processing, and places the
        // exception's message in the reply text.
        try
        {
            var assistantResponse = await provider.SendMessageAsync(activeProvider, conversationHistoryCopy);

            var assistantMessage = new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = assistantResponse,
                MessageType = DetermineMessageType(assistantResponse)
            };
            ConversationHistory.Add(assistantMessage);
            OnMessageReceived?.Invoke(this, assistantMessage);

            // Check if the AI response indicates mapping changes
            await ProcessAiResponseForMappingChanges(assistantResponse);

            return assistantMessage;
        }
        catch (Exception ex)
        {
            var errorMessage = new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = $"I encountered an error: {ex.Message}. Please try again.",
                MessageType = ChatMessageType.Text
            };
            ConversationHistory.Add(errorMessage);
            OnMessageReceived?.Invoke(this, errorMessage);
            return errorMessage;
        }
    }

    /// <summary>
    /// Unlike SendUserMessageAsync, nothing here catches provider exceptions. A failure mid-stream
    /// ends the enumeration with the exception, adds no assistant message, and leaves the user
    /// message in history.
    /// </summary>
    public async IAsyncEnumerable<string> StreamUserMessageAsync(string message)
    {
        // Add user message
        var userMessage = new ChatMessage
        {
            Role = ChatRole.User,
            Content = message,
            MessageType = ChatMessageType.Text
        };
        ConversationHistory.Add(userMessage);
        OnMessageReceived?.Invoke(this, userMessage);

        // Get active AI provider
        var activeProvider = await _settingsService.GetActiveAiProviderAsync();
        if (activeProvider == null)
        {
            var errorMessage = new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = "I'm sorry, but no AI provider is configured. Please configure an AI provider in the settings first.",
                MessageType = ChatMessageType.Text
            };
            ConversationHistory.Add(errorMessage);
            OnMessageReceived?.Invoke(this, errorMessage);
            // The apology is yielded as a single chunk so the consumer shows it like a streamed
            // reply.
            yield return errorMessage.Content;
            yield break;
        }

        var provider = _aiProviderFactory.GetProvider(activeProvider);

        // Create a copy of conversation history to avoid enumeration issues
        var conversationHistoryCopy = ConversationHistory.ToList();

        var fullResponse = new StringBuilder();
        var responseStream = provider.StreamMessageAsync(activeProvider, conversationHistoryCopy);

        // Chunks are forwarded as they arrive and also gathered into the full reply. If the
        // consumer stops enumerating early, the code after this loop does not run, so the reply is
        // neither stored nor processed.
        await foreach (var chunk in responseStream)
        {
            fullResponse.Append(chunk);
            yield return chunk;
        }

        // After streaming is complete, create the full message and add to history
        var fullMessage = new ChatMessage
        {
            Role = ChatRole.Assistant,
            Content = fullResponse.ToString(),
            MessageType = DetermineMessageType(fullResponse.ToString())
        };
        ConversationHistory.Add(fullMessage);
        OnMessageReceived?.Invoke(this, fullMessage);

        // Process for mapping changes
        await ProcessAiResponseForMappingChanges(fullResponse.ToString());
    }

    /// <summary>
    /// Returns the plan's own list instance, so a caller's edits change the plan; without a plan it
    /// returns a new empty list.
    /// </summary>
    public Task<List<TableMapping>> GetCurrentMappingsAsync()
    {
        return Task.FromResult(CurrentPlan?.TableMappings ?? new List<TableMapping>());
    }

    /// <summary>
    /// Decisions match case-insensitively, so "Approve_Mapping" works. An unknown decision, or a
    /// context of the wrong type, does nothing.
    /// </summary>
    public async Task ApplyUserDecisionAsync(string decision, object? context)
    {
        if (CurrentPlan == null)
            return;

        switch (decision.ToLowerInvariant())
        {
            case "approve_mapping":
                if (context is Guid mappingId)
                {
                    var mapping = CurrentPlan.TableMappings.FirstOrDefault(m => m.Id == mappingId);
                    if (mapping != null)
                    {
                        // OnPlanUpdated fires before the system note is added. The note then
                        // becomes part of the next request, so the model learns of the approval.
                        mapping.IsApproved = true;
                        OnPlanUpdated?.Invoke(this, CurrentPlan);
                        ConversationHistory.Add(new ChatMessage
                        {
                            Role = ChatRole.System,
                            Content = $"User approved mapping: {mapping.SourceTable} -> {mapping.TargetTable}",
                            MessageType = ChatMessageType.Text
                        });
                    }
                }
                break;
            case "reject_mapping":
                if (context is Guid rejectId)
                {
                    var mapping = CurrentPlan.TableMappings.FirstOrDefault(m => m.Id == rejectId);
                    if (mapping != null)
                    {
                        // A rejected mapping is removed from the plan instead of being flagged, so
                        // it cannot be approved later by its Id.
                        CurrentPlan.TableMappings.Remove(mapping);
                        OnPlanUpdated?.Invoke(this, CurrentPlan);
                        ConversationHistory.Add(new ChatMessage
                        {
                            Role = ChatRole.System,
                            Content = $"User rejected mapping: {mapping.SourceTable} -> {mapping.TargetTable}",
                            MessageType = ChatMessageType.Text
                        });
                    }
                }
                break;
            // Resolving an issue updates the plan but adds no history note, so the model is not
            // told of it.
            case "resolve_issue":
                if (context is Guid issueId)
                {
                    var issue = CurrentPlan.Issues.FirstOrDefault(i => i.Id == issueId);
                    if (issue != null)
                    {
                        issue.IsResolved = true;
                        OnPlanUpdated?.Invoke(this, CurrentPlan);
                    }
                }
                break;
            case "refine_mappings":
                if (context is string userMessage)
                {
                    // The analyzer's result replaces the list even when it is empty, unlike
                    // ProcessAiResponseForMappingChanges, which keeps the old list in that case.
                    var mappings = await _schemaAnalyzer.RefineMapping(CurrentPlan.TableMappings, userMessage);
                    CurrentPlan.TableMappings = mappings;
                    OnPlanUpdated?.Invoke(this, CurrentPlan);
                }
                break;
        }
    }

    /// <summary>
    /// Raises no events and leaves _assistanceDocuments loaded; InitializeConversationAsync must
    /// run again before decisions take effect.
    /// </summary>
    public Task ResetConversationAsync()
    {
        ConversationHistory.Clear();
        CurrentPlan = null;
        _sourceSchema = null;
        _targetSchema = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the prompt in three parts: fixed instructions, then schema summaries sized to the
    /// remaining budget, then the assistance documents.
    /// </summary>
    private string BuildTokenAwareSystemPrompt()
    {
        var sb = new StringBuilder();

        // Base system prompt
        sb.AppendLine(
            "You are CyroDex's AI migration assistant, an expert in database schema analysis and data migration.");
        sb.AppendLine(
            "Your role is to help users migrate data from a source database to a target database with different structures.");
        sb.AppendLine();
        sb.AppendLine("IMPORTANT: This tool CAN AUTOMATICALLY EXECUTE the migration. The UI has buttons to:");
        sb.AppendLine("- 'Preview Script' - Shows the generated SQL");
        sb.AppendLine("- 'Approve All' - Approves all table mappings");
        sb.AppendLine("- 'Execute Migration' - Actually runs the migration");
        sb.AppendLine();
        sb.AppendLine("Your job is to:");
        sb.AppendLine("1. Help the user understand and refine the table/column mappings");
        sb.AppendLine("2. Identify any data transformation issues");
        sb.AppendLine("3. Guide them to click the Execute Migration button when ready");
        sb.AppendLine();
        sb.AppendLine("Your responsibilities:");
        sb.AppendLine("- Explain the generated mappings clearly");
        sb.AppendLine("- Answer questions about the schemas or migration process");
        sb.AppendLine("- Suggest refinements to mappings based on user feedback");
        sb.AppendLine("- Identify potential data migration issues and how to resolve them");
        sb.AppendLine("- Help users understand data type conversions and transformations");
        sb.AppendLine("- When mappings look correct, encourage the user to click 'Execute Migration'");
        sb.AppendLine();
        sb.AppendLine("Communication style:");
        sb.AppendLine("- Be concise and action-oriented");
        sb.AppendLine("- Focus on what the tool will do automatically, not manual steps");
        sb.AppendLine("- Proactively highlight risks or concerns");
        sb.AppendLine("- Guide users toward executing the migration when appropriate");
        sb.AppendLine();
        sb.AppendLine("Current context:");

        // Estimate tokens used so far
        var baseTokens = TokenEstimator.EstimateTokens(sb.ToString());
        // For example, if the fixed text is estimated at 600 tokens, 80000 - 600 - 2000 leaves
        // 77400 tokens for the schema summaries. The document section appended later is not
        // counted against this budget.
        var remainingBudget = SystemPromptTokenBudget - baseTokens - 2000; // Reserve for conversation

        // Add schema summaries with token budget awareness
        if (_sourceSchema != null && _targetSchema != null)
        {
            // Auto-configure summarization to fit within remaining budget
            var summaryConfig = SchemaSummarizer.AutoConfigureForTokenBudget(
                _sourceSchema, 
                _targetSchema, 
                remainingBudget);

            // The note appears when either schema has more tables than the configured limit; the
            // same MaxTables is reported for both sides.
            if (_sourceSchema.TotalTableCount > summaryConfig.MaxTables
                || _targetSchema.TotalTableCount > summaryConfig.MaxTables)
            {
                sb.AppendLine();
                sb.AppendLine("NOTE: Large database schemas have been summarized to fit context limits.");
                sb.AppendLine($"Source: {_sourceSchema.TotalTableCount} tables (showing top {summaryConfig.MaxTables} by importance)");
                sb.AppendLine($"Target: {_targetSchema.TotalTableCount} tables (showing top {summaryConfig.MaxTables} by importance)");
                sb.AppendLine("Tables are prioritized by: row count, foreign keys, and business relevance.");
                sb.AppendLine();
            }

            // Both schemas use the same summary configuration, so each gets the same table limit.
            sb.Append(SchemaSummarizer.CreateSchemaPrompt(_sourceSchema, "SOURCE", summaryConfig));
            sb.AppendLine();
            sb.Append(SchemaSummarizer.CreateSchemaPrompt(_targetSchema, "TARGET", summaryConfig));
        }

        // Add assistance documents
        if (_assistanceDocuments != null && _assistanceDocuments.Any())
        {
            // Documents are added after the budget check, so long summaries or contents can push
            // the prompt past SystemPromptTokenBudget.
            sb.AppendLine();
            sb.AppendLine("=== ASSISTANCE DOCUMENTATION ===");
            foreach (var doc in _assistanceDocuments)
            {
                sb.AppendLine($"  - {doc.FileName} ({doc.FileType})");
                if (!string.IsNullOrEmpty(doc.Summary))
                {
                    sb.AppendLine($"    Summary: {doc.Summary}");
                }
                // Include some actual content if it's not too long
                if (!string.IsNullOrEmpty(doc.Content) && doc.Content.Length < 3000)
                {
                    // Content is included only when it is non-empty and shorter than 3000
                    // characters; a 2999-character document is included in full, while a
                    // 3000-character one shows only its name and summary.
                    sb.AppendLine($"    Content: {doc.Content}");
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Summarizes the analyzer's results as the first assistant message; a line is written only
    /// when its count is above zero.
    /// </summary>
    private ChatMessage BuildWelcomeMessage(List<TableMapping> mappings, List<MigrationIssue> issues)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"I've analyzed the source and target database schemas and generated {mappings.Count} table mapping suggestion(s).");
        sb.AppendLine();

        // Only High, Medium and Low are counted. With no mappings, the text reports 0 suggestions
        // under a summary heading with no lines.
        var highConfCount = mappings.Count(m => m.Confidence == MappingConfidence.High);
        var mediumConfCount = mappings.Count(m => m.Confidence == MappingConfidence.Medium);
        var lowConfCount = mappings.Count(m => m.Confidence == MappingConfidence.Low);

        sb.AppendLine("**Mapping Summary:**");
        if (highConfCount > 0) sb.AppendLine($"- {highConfCount} high confidence mappings");
        if (mediumConfCount > 0) sb.AppendLine($"- {mediumConfCount} medium confidence mappings (review recommended)");
        if (lowConfCount > 0) sb.AppendLine($"- {lowConfCount} low confidence mappings (requires attention)");

        if (issues.Any())
        {
            sb.AppendLine();
            sb.AppendLine($"**Potential Issues Detected:** {issues.Count}");
            // The total counts every issue, but only Critical, Error and Warning are listed, so
            // issues of other severities appear only in the total.
            var criticalCount = issues.Count(i => i.Severity == MigrationIssueSeverity.Critical);
            var errorCount = issues.Count(i => i.Severity == MigrationIssueSeverity.Error);
            var warningCount = issues.Count(i => i.Severity == MigrationIssueSeverity.Warning);
            
            if (criticalCount > 0) sb.AppendLine($"- {criticalCount} critical issues");
            if (errorCount > 0) sb.AppendLine($"- {errorCount} errors");
            if (warningCount > 0) sb.AppendLine($"- {warningCount} warnings");
        }

        sb.AppendLine();
        sb.AppendLine("**What would you like to do?**");
        sb.AppendLine("- Review specific table mappings");
        sb.AppendLine("- Understand why a mapping was suggested");
        sb.AppendLine("- Adjust mappings based on your knowledge");
        sb.AppendLine("- Address the identified issues");
        sb.AppendLine("- Proceed to migration execution");

        // The Metadata counts let listeners read the numbers without parsing the text.
        return new ChatMessage
        {
            Role = ChatRole.Assistant,
            Content = sb.ToString(),
            MessageType = ChatMessageType.MappingSuggestion,
            Metadata = new { MappingCount = mappings.Count, IssueCount = issues.Count }
        };
    }

    private static ChatMessageType DetermineMessageType(string response)
    {
        var lowerResponse = response.ToLowerInvariant();
        if (lowerResponse.Contains("mapping") && (lowerResponse.Contains("suggest") || lowerResponse.Contains("recommend")))
            return ChatMessageType.MappingSuggestion;

        if (lowerResponse.Contains("issue") || lowerResponse.Contains("warning") || lowerResponse.Contains("error"))
            return ChatMessageType.IssueReport;

        if (lowerResponse.Contains("approved") || lowerResponse.Contains("confirmed"))
            return ChatMessageType.Approval;

        if (lowerResponse.Contains("please") && (lowerResponse.Contains("confirm") || lowerResponse.Contains("choose")))
            return ChatMessageType.ActionRequired;

        return ChatMessageType.Text;
    }

    /// <summary>
    /// Does nothing until a plan and both schemas exist, so no refinement happens before
    /// initialization or after a reset.
    /// </summary>
    private async Task ProcessAiResponseForMappingChanges(string response)
    {
        if (CurrentPlan == null || _sourceSchema == null || _targetSchema == null)
            return;

        // If the response contains JSON mapping changes, process them
        if (response.Contains("{") && response.Contains("mappings"))
        {
            try
            {
                // The whole reply text is passed as the refinement input. An empty result leaves
                // the current mappings unchanged, and any exception is swallowed so the chat turn
                // still completes.
                var refinedMappings = await _schemaAnalyzer.RefineMapping(CurrentPlan.TableMappings, response);
                if (refinedMappings.Any())
                {
                    CurrentPlan.TableMappings = refinedMappings;
                    OnPlanUpdated?.Invoke(this, CurrentPlan);
                }
            }
            catch
            {
                // If processing fails, just continue normally
            }
        }
    }
}
