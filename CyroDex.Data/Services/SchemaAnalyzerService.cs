/*
 * Asks the active AI provider to propose table and column mappings between a source and a target
 * database schema, to list migration risks for given mappings, to explain one mapping and to
 * revise mappings from user feedback. Each public method reads the active provider config from the
 * settings service, gets a provider from the factory, builds a system prompt and a user prompt as
 * plain text, and sends both in one SendMessageAsync call. Replies are free text that may wrap
 * JSON, so the parse helpers cut out the span from the first '{' to the last '}' and read it with
 * JsonDocument, filling missing fields with defaults. The service keeps no state between calls
 * beyond its two injected dependencies, so the public methods need no call order.
 * AnalyzePotentialIssuesAsync, ExplainMappingAsync and RefineMapping take TableMapping objects of
 * the same shape GenerateMappingSuggestionsAsync returns.
 */
using System.Text;
using System.Text.Json;
using CyroDex.Core.Enums;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Mapping;
using CyroDex.Core.Models.Schema;
using CyroDex.Core.Services;
using CyroDex.Data.Providers;

namespace CyroDex.Data.Services;

public class SchemaAnalyzerService : ISchemaAnalyzerService
{
    /// <summary>
    /// Asked again on every public call, so whichever provider is active at that moment is the one
    /// used.
    /// </summary>
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Turns the config returned by the settings service into the provider object that sends the
    /// prompts. A new lookup is made on each call.
    /// </summary>
    private readonly AiProviderFactory _aiProviderFactory;

    public SchemaAnalyzerService(ISettingsService settingsService, AiProviderFactory aiProviderFactory)
    {
        _settingsService = settingsService;
        _aiProviderFactory = aiProviderFactory;
    }

    /// <summary>
    /// This throws when no provider is active, unlike ExplainMappingAsync and RefineMapping, which
    /// degrade quietly. When the reply cannot be parsed, the result comes from name matching.
    /// </summary>
    public async Task<List<TableMapping>> GenerateMappingSuggestionsAsync(
        DatabaseSchema sourceSchema, 
        DatabaseSchema targetSchema)
    {
        var config = await _settingsService.GetActiveAiProviderAsync();
        if (config == null)
            throw new InvalidOperationException("No active AI provider configured. Please configure an AI provider first.");

        // The same config object is used for model selection here, for the token budget below and
        // for the send itself.
        var provider = _aiProviderFactory.GetProvider(config);
        var systemPrompt = BuildMappingSystemPrompt();
        
        // Use token-aware prompt building
        var userPrompt = BuildTokenAwareMappingPrompt(sourceSchema, targetSchema, config.ModelId);

        // Exceptions from SendMessageAsync are not caught in this method and reach the caller
        // unchanged.
        var response = await provider.SendMessageAsync(config, systemPrompt, userPrompt);
        
        // Both schemas are passed along only so that the name-matching fallback can be built from
        // them.
        return ParseMappingResponse(response, sourceSchema, targetSchema);
    }

    /// <summary>
    /// Builds a token-aware mapping prompt, automatically summarizing schemas if needed.
    /// </summary>
    private static string BuildTokenAwareMappingPrompt(DatabaseSchema sourceSchema, DatabaseSchema targetSchema, string modelId)
    {
        // This rebuilds the same system prompt the caller already made. It is only used here to
        // estimate its token size.
        var systemPrompt = BuildMappingSystemPrompt();
        var systemTokens = TokenEstimator.EstimateTokens(systemPrompt);
        // The 8000 passed here is handed to TokenEstimator along with the model id and the system
        // prompt size. The result is the budget the user prompt must fit within.
        var availableTokens = TokenEstimator.GetAvailableContentTokens(modelId, systemTokens, 8000);

        // Build the full prompt first
        var fullPrompt = BuildMappingUserPrompt(sourceSchema, targetSchema);
        // The full prompt is always built and measured first, so small schemas are sent
        // unsummarized and SchemaSummarizer is only reached when the estimate goes over the
        // budget.
        var fullTokens = TokenEstimator.EstimateTokens(fullPrompt);

        // If it fits, use it
        if (fullTokens <= availableTokens)
        {
            // The full prompt still lists at most 50 tables per side, because
            // BuildMappingUserPrompt caps it. Fitting the budget here does not mean that every
            // table was shown.
            return fullPrompt;
        }

        // Otherwise, use summarized schemas
        var config = SchemaSummarizer.AutoConfigureForTokenBudget(sourceSchema, targetSchema, availableTokens);
        // The config above holds the summarizer's settings, not the AI provider config used
        // elsewhere. These header lines tell the model that the schemas were cut down and how many
        // tables each side really has.
        var summarizedPrompt = new StringBuilder();
        summarizedPrompt.AppendLine("NOTE: Due to the large number of tables, schemas have been summarized.");
        // The same MaxTables is reported for both sides, so this header shows the configured limit
        // even when a schema has fewer tables than that.
        summarizedPrompt.AppendLine($"Source: {sourceSchema.TotalTableCount} tables (showing top {config.MaxTables})");
        summarizedPrompt.AppendLine($"Target: {targetSchema.TotalTableCount} tables (showing top {config.MaxTables})");
        summarizedPrompt.AppendLine("Tables are prioritized by: row count, foreign keys, and business relevance.");
        summarizedPrompt.AppendLine();

        // Source comes first and target second, the same order as the full prompt, so the model
        // sees one layout either way.
        summarizedPrompt.Append(SchemaSummarizer.CreateSchemaPrompt(sourceSchema, "SOURCE", config));
        summarizedPrompt.AppendLine();
        summarizedPrompt.Append(SchemaSummarizer.CreateSchemaPrompt(targetSchema, "TARGET", config));
        summarizedPrompt.AppendLine();
        summarizedPrompt.AppendLine("Please analyze these schemas and provide mapping suggestions.");
        summarizedPrompt.AppendLine("Focus on the most important business tables first.");

        // The summarized prompt is not measured again, so it is returned even if it still exceeds
        // availableTokens.
        return summarizedPrompt.ToString();
    }

    /// <summary>
    /// Like GenerateMappingSuggestionsAsync, this throws when no provider is active. There are
    /// three outcomes: the parsed issues, an empty list when the reply holds no braces, or a single
    /// Warning when the JSON cannot be read.
    /// </summary>
    public async Task<List<MigrationIssue>> AnalyzePotentialIssuesAsync(
        DatabaseSchema sourceSchema,
        DatabaseSchema targetSchema,
        List<TableMapping> mappings)
    {
        var config = await _settingsService.GetActiveAiProviderAsync();
        if (config == null)
            throw new InvalidOperationException("No active AI provider configured.");

        var provider = _aiProviderFactory.GetProvider(config);
        var systemPrompt = BuildIssueAnalysisSystemPrompt();
        var userPrompt = BuildIssueAnalysisUserPrompt(sourceSchema, targetSchema, mappings);

        var response = await provider.SendMessageAsync(config, systemPrompt, userPrompt);
        return ParseIssueResponse(response, mappings);
    }

    /// <summary>
    /// Returns the model's reply text as it is, with no JSON parsing. Without a provider it does
    /// not throw. It returns the mapping's stored AiReasoning, or a fixed message when that is
    /// null.
    /// </summary>
    public async Task<string> ExplainMappingAsync(TableMapping mapping)
    {
        var config = await _settingsService.GetActiveAiProviderAsync();
        if (config == null)
            return mapping.AiReasoning ?? "No AI provider configured to explain mapping.";

        var provider = _aiProviderFactory.GetProvider(config);

        var systemPrompt = """
            You are a database migration expert. Explain the mapping decision in clear,
            concise terms that a database administrator would understand. Include:
            1. Why these tables were matched
            2. Column mapping decisions and any transformations needed
            3. Potential risks or considerations
            """;

        // Each column mapping becomes one indented line, such as "  CustId → CustomerId
        // (transform: CAST(CustId AS INT))". The transform part appears only when
        // RequiresTransformation is true, so an expression stored without that flag is not shown.
        // Confidence prints as the enum name, for example "High".
        var userPrompt = $"""
            Please explain this table mapping:
            
            Source Table: {mapping.SourceTable}
            Target Table: {mapping.TargetTable}
            
            Column Mappings:
            {string.Join("\n", mapping.ColumnMappings.Select(cm => $"  {cm.SourceColumn} → {cm.TargetColumn}" + (cm.RequiresTransformation ? $" (transform: {cm.TransformExpression})" : "")))}
            
            Confidence: {mapping.Confidence}
            """;

        // Provider exceptions are not caught and reach the caller.
        return await provider.SendMessageAsync(config, systemPrompt, userPrompt);
    }

    /// <summary>
    /// Sends the current mappings as JSON together with the user's free-text feedback, then
    /// replaces the whole list with what the model returns. Errors from SendMessageAsync happen
    /// outside the try below and reach the caller. Only parse failures fall back to
    /// currentMappings, and that fallback returns the same list instance, not a copy.
    /// </summary>
    public async Task<List<TableMapping>> RefineMapping(List<TableMapping> currentMappings, string userFeedback)
    {
        var config = await _settingsService.GetActiveAiProviderAsync();
        // With no provider, the caller's list is returned as it is, and the feedback is ignored
        // without any error.
        if (config == null) return currentMappings;

        var provider = _aiProviderFactory.GetProvider(config);

        // Unlike the initial mapping prompt, this format allows Manual and has no executionOrder
        // or defaultValue fields.
        var systemPrompt = """
            You are a database migration expert. The user has provided feedback on the current
            mapping suggestions. Update the mappings based on their feedback. Respond with the updated mappings in JSON format.

            Your response MUST be valid JSON in this exact format:
            {
              "mappings": [
                {
                  "sourceTable": "string",
                  "targetTable": "string",
                  "confidence": "High|Medium|Low|Manual",
                  "reasoning": "string explaining the mapping decision",
                  "columns": [
                    {
                      "sourceColumn": "string",
                      "targetColumn": "string",
                      "confidence": "High|Medium|Low|Manual",
                      "reasoning": "string",
                      "transform": "optional SQL expression or null"
                    }
                  ]
                }
              ]
            }
            """;

        // Reasoning and defaultValue are not sent back to the model, so a refined reply cannot
        // keep them unless the model writes them again.
        var currentMappingsJson = JsonSerializer.Serialize(currentMappings.Select(m => new
        {
            sourceTable = m.SourceTable,
            targetTable = m.TargetTable,
            confidence = m.Confidence.ToString(),
            columns = m.ColumnMappings.Select(cm => new
            {
                sourceColumn = cm.SourceColumn,
                targetColumn = cm.TargetColumn,
                confidence = cm.Confidence.ToString(),
                transform = cm.TransformExpression
            })
        }), new JsonSerializerOptions { WriteIndented = true });

        // The feedback is inserted verbatim, with no escaping or length limit.
        var userPrompt = $"""
            Current mappings:
            {currentMappingsJson}
            
            User feedback:
            {userFeedback}
            
            Please update the mappings based on this feedback.
            """;

        var response = await provider.SendMessageAsync(config, systemPrompt, userPrompt);
        
        // Parse the response similar to ParseMappingResponse but return mappings
        try
        {
            // A valid reply without a "mappings" key parses to an empty list without throwing.
            // That empty list then replaces the caller's mappings.
            return ParseRefinedMappingResponse(response);
        }
        catch
        {
            return currentMappings; // Return original if parsing fails
        }
    }

    #region Private Methods

    /// <summary>
    /// The JSON keys spelled out here are the exact keys ParseMappingResponse reads. Renaming one
    /// in the prompt needs the same change in the parser, or that field silently takes its default.
    /// </summary>
    private static string BuildMappingSystemPrompt()
    {
        return """
            You are an expert database migration analyst. Your task is to analyze source and target
            database schemas and suggest intelligent mappings between tables and columns.

            Consider:
            1. Table and column name similarities (accounting for different naming conventions like snake_case, camelCase, PascalCase)
            2. Data type compatibility and required transformations
            3. Foreign key relationships and referential integrity
            4. Common patterns in database design (e.g., 'created_at' → 'CreatedDate')
            5. Business domain understanding (e.g., 'Customer' ≈ 'Client', 'Order' ≈ 'Purchase')

            Your response MUST be valid JSON in this exact format:
            {
              "mappings": [
                {
                  "sourceTable": "SchemaName.TableName",
                  "targetTable": "SchemaName.TableName",
                  "confidence": "High|Medium|Low",
                  "reasoning": "Brief explanation of why these tables match",
                  "executionOrder": 1,
                  "columns": [
                    {
                      "sourceColumn": "ColumnName",
                      "targetColumn": "ColumnName",
                      "confidence": "High|Medium|Low",
                      "reasoning": "Brief explanation",
                      "transform": "SQL expression if transformation needed, otherwise null",
                      "defaultValue": "Default value if source is null, otherwise null"
                    }
                  ]
                }
              ],
              "unmappedSourceTables": ["List of source tables with no good match"],
              "unmappedTargetTables": ["List of target tables with no source match"]
            }

            Confidence levels:
            - High: Names and structures match closely, high certainty this is correct
            - Medium: Reasonable match but needs human verification
            - Low: Possible match based on partial evidence, definitely needs review
            """;
    }

    /// <summary>
    /// Both schemas are written in one layout: a header with the database name and total table
    /// count, then for each table its full name with row count, an optional description, every
    /// column and, when present, its foreign keys.
    /// </summary>
    private static string BuildMappingUserPrompt(DatabaseSchema sourceSchema, DatabaseSchema targetSchema)
    {
        var sb = new StringBuilder();
        
        sb.AppendLine("=== SOURCE DATABASE SCHEMA ===");
        sb.AppendLine($"Database: {sourceSchema.DatabaseName}");
        sb.AppendLine($"Tables: {sourceSchema.TotalTableCount}");
        sb.AppendLine();

        // Only the first 50 tables of each schema in list order are written. Beyond that the
        // prompt only shows TotalTableCount, so the model can't map tables it never saw.
        foreach (var table in sourceSchema.Tables.Take(50)) // Limit for large schemas
        {
            // N0 inserts group separators based on the current culture, so 1234567 rows can show
            // as "1,234,567" or "1.234.567".
            sb.AppendLine($"Table: {table.FullName} ({table.RowCount:N0} rows)");
            if (!string.IsNullOrEmpty(table.Description))
                sb.AppendLine($"  Description: {table.Description}");
            
            sb.AppendLine("  Columns:");
            foreach (var col in table.Columns)
            {
                // Tags are added in a fixed order. For example, an nvarchar column Email with
                // MaxLength 256 that is not nullable prints "    - Email: nvarchar(256) NOT NULL".
                // An int identity primary key Id that is not nullable prints "    - Id: int [PK]
                // NOT NULL IDENTITY".
                sb.AppendLine($"    - {col.ColumnName}: {col.DataType}{(col.MaxLength.HasValue ? $"({col.MaxLength})" : "")}{(col.IsPrimaryKey ? " [PK]" : "")}{(col.IsNullable ? "" : " NOT NULL")}{(col.IsIdentity ? " IDENTITY" : "")}");
            }

            // The Foreign Keys heading is left out entirely for tables without any, so the heading
            // never appears with an empty list.
            if (table.ForeignKeys.Any())
            {
                sb.AppendLine("  Foreign Keys:");
                foreach (var fk in table.ForeignKeys)
                {
                    sb.AppendLine($"    - {fk.ColumnName} → {fk.ReferencedTable}.{fk.ReferencedColumn}");
                }
            }
            sb.AppendLine();
        }

        sb.AppendLine();
        sb.AppendLine("=== TARGET DATABASE SCHEMA ===");
        sb.AppendLine($"Database: {targetSchema.DatabaseName}");
        sb.AppendLine($"Tables: {targetSchema.TotalTableCount}");
        sb.AppendLine();

        // The target block repeats the source block's formatting line for line. Keeping the two
        // identical keeps both sides in the same format for the model to compare.
        foreach (var table in targetSchema.Tables.Take(50))
        {
            sb.AppendLine($"Table: {table.FullName} ({table.RowCount:N0} rows)");
            if (!string.IsNullOrEmpty(table.Description))
                sb.AppendLine($"  Description: {table.Description}");

            sb.AppendLine("  Columns:");
            foreach (var col in table.Columns)
            {
                sb.AppendLine($"    - {col.ColumnName}: {col.DataType}{(col.MaxLength.HasValue ? $"({col.MaxLength})" : "")}{(col.IsPrimaryKey ? " [PK]" : "")}{(col.IsNullable ? "" : " NOT NULL")}{(col.IsIdentity ? " IDENTITY" : "")}");
            }

            if (table.ForeignKeys.Any())
            {
                sb.AppendLine("  Foreign Keys:");
                foreach (var fk in table.ForeignKeys)
                {
                    sb.AppendLine($"    - {fk.ColumnName} → {fk.ReferencedTable}.{fk.ReferencedColumn}");
                }
            }
            sb.AppendLine();
        }

        sb.AppendLine();
        sb.AppendLine("Please analyze these schemas and provide mapping suggestions.");

        return sb.ToString();
    }

    /// <summary>
    /// The severity labels match the ones ParseSeverity recognises, and the keys match those
    /// ParseIssueResponse reads. Category is passed through as free text.
    /// </summary>
    private static string BuildIssueAnalysisSystemPrompt()
    {
        return """
            You are a database migration expert analyzing potential issues in a migration plan.
            Identify problems such as:
            1. Data type incompatibilities that could cause data loss
            2. Missing NOT NULL constraints on target columns without defaults
            3. Foreign key constraint violations
            4. Truncation risks (source data larger than target column)
            5. Identity/auto-increment handling issues
            6. Character set/encoding concerns
            7. Date/time format differences

            Your response MUST be valid JSON in this format:
            {
              "issues": [
                {
                  "severity": "Critical|Error|Warning|Info",
                  "category": "DataType|Constraint|Relationship|DataLoss|Other",
                  "affectedTable": "TableName",
                  "affectedColumn": "ColumnName or null",
                  "description": "Clear description of the issue",
                  "suggestion": "Recommended resolution"
                }
              ]
            }
            """;
    }

    /// <summary>
    /// Only mapped pairs are described. Tables that appear in no mapping never reach the model, so
    /// issues involving them cannot be reported.
    /// </summary>
    private static string BuildIssueAnalysisUserPrompt(DatabaseSchema sourceSchema, DatabaseSchema targetSchema, List<TableMapping> mappings)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== MIGRATION MAPPINGS TO ANALYZE ===");
        sb.AppendLine();

        foreach (var mapping in mappings)
        {
            // The lookup compares FullName exactly and is case-sensitive. Tables the mapping names
            // but the schema lacks still produce output, with "?" as the data type.
            var sourceTable = sourceSchema.Tables.FirstOrDefault(t => t.FullName == mapping.SourceTable);
            var targetTable = targetSchema.Tables.FirstOrDefault(t => t.FullName == mapping.TargetTable);

            sb.AppendLine($"Mapping: {mapping.SourceTable} → {mapping.TargetTable}");
            sb.AppendLine("Column Mappings:");
            
            foreach (var colMap in mapping.ColumnMappings)
            {
                // When the table lookup above found nothing, the null-conditional leaves the
                // column null as well, which prints as "?".
                var sourceCol = sourceTable?.Columns.FirstOrDefault(c => c.ColumnName == colMap.SourceColumn);
                var targetCol = targetTable?.Columns.FirstOrDefault(c => c.ColumnName == colMap.TargetColumn);
                
                // For example, a source column OrderDate of type datetime mapped to a target
                // column missing from the schema prints "  OrderDate (datetime) → CreatedOn (?)".
                sb.AppendLine($"  {colMap.SourceColumn} ({sourceCol?.DataType ?? "?"}) → {colMap.TargetColumn} ({targetCol?.DataType ?? "?"})");
            }
            sb.AppendLine();
        }

        sb.AppendLine("Please analyze these mappings for potential issues.");

        return sb.ToString();
    }

    /// <summary>
    /// Parsing is lenient because model output is untrusted. Missing fields get defaults, and a
    /// reply without any JSON falls back to exact name matching.
    /// </summary>
    private static List<TableMapping> ParseMappingResponse(string response, DatabaseSchema sourceSchema, DatabaseSchema targetSchema)
    {
        var mappings = new List<TableMapping>();

        try
        {
            // Find JSON in response (AI might include extra text)
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            // The jsonEnd < jsonStart test also covers a reply whose last '}' comes before its
            // first '{', which would otherwise give Substring a negative length.
            if (jsonStart < 0 || jsonEnd < jsonStart)
            {
                return GenerateFallbackMappings(sourceSchema, targetSchema);
            }
            
            // The slice runs from the first '{' to the last '}', so chatter before and after the
            // JSON is dropped.
            var json = response.Substring(jsonStart, jsonEnd - jsonStart + 1);
            // A slice holding two separate objects with text between them, as in "{...} and
            // {...}", is not valid JSON. The JsonException it raises leads to the fallback.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("mappings", out var mappingsArray))
            {
                // The counter advances only for items that lack a usable executionOrder. If the
                // first item says 5 and the second gives none, the second gets 1, so model-given
                // numbers and counter numbers can coincide.
                int order = 1;
                foreach (var m in mappingsArray.EnumerateArray())
                {
                    // Missing table names become empty strings rather than null, and a missing
                    // confidence becomes Medium.
                    var mapping = new TableMapping
                    {
                        SourceTable = GetJsonStringValue(m, "sourceTable") ?? "",
                        TargetTable = GetJsonStringValue(m, "targetTable") ?? "",
                        Confidence = ParseConfidence(GetJsonStringValue(m, "confidence") ?? "Medium"),
                        AiReasoning = GetJsonStringValue(m, "reasoning"),
                        ExecutionOrder = GetJsonIntValue(m, "executionOrder") ?? order++
                    };

                    if (m.TryGetProperty("columns", out var columns))
                    {
                        foreach (var c in columns.EnumerateArray())
                        {
                            // RequiresTransformation is true whenever "transform" is present and
                            // not JSON null. That includes an empty string, so "transform": ""
                            // gives the flag true with an empty TransformExpression.
                            mapping.ColumnMappings.Add(new ColumnMapping
                            {
                                SourceColumn = GetJsonStringValue(c, "sourceColumn") ?? "",
                                TargetColumn = GetJsonStringValue(c, "targetColumn") ?? "",
                                Confidence = ParseConfidence(GetJsonStringValue(c, "confidence") ?? "Medium"),
                                AiReasoning = GetJsonStringValue(c, "reasoning"),
                                TransformExpression = GetJsonStringValue(c, "transform"),
                                DefaultValue = GetJsonStringValue(c, "defaultValue"),
                                RequiresTransformation = c.TryGetProperty("transform", out var t) && t.ValueKind != JsonValueKind.Null
                            });
                        }
                    }

                    // Mappings are kept even when both table names came back empty. No check is
                    // made against the schemas.
                    mappings.Add(mapping);
                }
            }
        }
        catch (JsonException)
        {
            // Silently fall back to schema-based matching
            return GenerateFallbackMappings(sourceSchema, targetSchema);
        }

        // A well-formed reply without a "mappings" property returns an empty list rather than the
        // fallback.
        return mappings;
    }

    /// <summary>
    /// This parser is stricter than ParseMappingResponse. sourceTable, targetTable and the
    /// table-level confidence are read with GetProperty, as are sourceColumn and targetColumn, and
    /// a missing key throws KeyNotFoundException. A single bad item therefore discards the whole
    /// reply. executionOrder is never read, so order follows list position, and DefaultValue is
    /// never set.
    /// </summary>
    private static List<TableMapping> ParseRefinedMappingResponse(string response)
    {
        var mappings = new List<TableMapping>();
        
        try
        {
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            // Only jsonEnd < 0 is tested. When the last '}' comes before the first '{', Substring
            // gets a negative length and throws, and the catch below turns that into the same
            // exception as every other failure.
            if (jsonStart < 0 || jsonEnd < 0)
            {
                throw new InvalidOperationException("Could not parse AI response");
            }
            
            var json = response.Substring(jsonStart, jsonEnd - jsonStart + 1);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("mappings", out var mappingsArray))
            {
                int order = 1;
                foreach (var m in mappingsArray.EnumerateArray())
                {
                    // The table-level confidence key must exist, but a JSON null value gives null,
                    // which ParseConfidence maps to Medium.
                    var mapping = new TableMapping
                    {
                        SourceTable = m.GetProperty("sourceTable").GetString() ?? "",
                        TargetTable = m.GetProperty("targetTable").GetString() ?? "",
                        Confidence = ParseConfidence(m.GetProperty("confidence").GetString()),
                        AiReasoning = m.TryGetProperty("reasoning", out var r) ? r.GetString() : null,
                        ExecutionOrder = order++
                    };

                    if (m.TryGetProperty("columns", out var columns))
                    {
                        foreach (var c in columns.EnumerateArray())
                        {
                            // Column confidence is optional and defaults to "Medium". The
                            // transform property is checked twice, once for the expression and
                            // once for the flag, and both use the same not-null test.
                            var colMapping = new ColumnMapping
                            {
                                SourceColumn = c.GetProperty("sourceColumn").GetString() ?? "",
                                TargetColumn = c.GetProperty("targetColumn").GetString() ?? "",
                                Confidence = ParseConfidence(c.TryGetProperty("confidence", out var cc) ? cc.GetString() : "Medium"),
                                AiReasoning = c.TryGetProperty("reasoning", out var cr) ? cr.GetString() : null,
                                TransformExpression = c.TryGetProperty("transform", out var t) && t.ValueKind != JsonValueKind.Null ? t.GetString() : null,
                                RequiresTransformation = c.TryGetProperty("transform", out var t2) && t2.ValueKind != JsonValueKind.Null
                            };
                            mapping.ColumnMappings.Add(colMapping);
                        }
                    }

                    mappings.Add(mapping);
                }
            }
            
            return mappings;
        }
        catch
        {
            // This catch also covers the InvalidOperationException thrown above, so every failure
            // leaves with the same message and the inner cause is lost.
            throw new InvalidOperationException("Failed to parse refined mappings from AI response");
        }
    }

    /// <summary>
    /// Missing fields get defaults: Severity through ParseSeverity, Category "Other" and
    /// Description "". AffectedTable, AffectedColumn and AiSuggestion stay null when absent.
    /// </summary>
    private static List<MigrationIssue> ParseIssueResponse(string response, List<TableMapping> mappings)
    {
        var issues = new List<MigrationIssue>();

        try
        {
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart < 0 || jsonEnd < jsonStart)
            {
                // When the reply holds no {...} span, it is treated as "no issues found" instead of
                // an error.
                return issues;
            }
            
            var json = response.Substring(jsonStart, jsonEnd - jsonStart + 1);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A well-formed reply without an "issues" key returns an empty list, which looks the
            // same as a reply that found no issues.
            if (root.TryGetProperty("issues", out var issuesArray))
            {
                foreach (var i in issuesArray.EnumerateArray())
                {
                    // A JSON null category gives a null string from GetString, which ?? turns into
                    // "Other". A JSON null affectedColumn is tested explicitly and also ends as
                    // null.
                    var issue = new MigrationIssue
                    {
                        Severity = ParseSeverity(i.TryGetProperty("severity", out var sev) ? sev.GetString() : null),
                        Category = i.TryGetProperty("category", out var cat) ? cat.GetString() ?? "Other" : "Other",
                        AffectedTable = i.TryGetProperty("affectedTable", out var t) ? t.GetString() : null,
                        AffectedColumn = i.TryGetProperty("affectedColumn", out var c) && c.ValueKind != JsonValueKind.Null ? c.GetString() : null,
                        Description = i.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                        AiSuggestion = i.TryGetProperty("suggestion", out var s) ? s.GetString() : null
                    };
                    issues.Add(issue);
                }
            }
        }
        catch (JsonException)
        {
            // A reply that cannot be parsed is reported rather than read as "no issues found"
            issues.Add(new MigrationIssue { Severity = MigrationIssueSeverity.Warning, Category = "Other", Description = "The AI's issue analysis could not be read." });
        }

        return issues;
    }

    private static MappingConfidence ParseConfidence(string? confidence)
    {
        // The match ignores case. Null, an empty string or an unknown label all become Medium, so
        // a typo in the model's reply is never rejected.
        return confidence?.ToLowerInvariant() switch
        {
            "high" => MappingConfidence.High,
            "medium" => MappingConfidence.Medium,
            "low" => MappingConfidence.Low,
            "manual" => MappingConfidence.Manual,
            _ => MappingConfidence.Medium
        };
    }

    private static MigrationIssueSeverity ParseSeverity(string? severity)
    {
        // Any unrecognised severity is reported as Warning, not dropped, so the issue still
        // reaches the user.
        return severity?.ToLowerInvariant() switch
        {
            "critical" => MigrationIssueSeverity.Critical,
            "error" => MigrationIssueSeverity.Error,
            "warning" => MigrationIssueSeverity.Warning,
            "info" => MigrationIssueSeverity.Info,
            _ => MigrationIssueSeverity.Warning
        };
    }

    /// <summary>
    /// Every source table that has a same-named target table produces at most one mapping. Source
    /// tables without such a match are left out, and one target table can be paired with several
    /// source tables.
    /// </summary>
    private static List<TableMapping> GenerateFallbackMappings(DatabaseSchema sourceSchema, DatabaseSchema targetSchema)
    {
        var mappings = new List<TableMapping>();
        int order = 1;

        foreach (var sourceTable in sourceSchema.Tables)
        {
            // Only the bare TableName is compared, ignoring case, so "dbo.Customer" can pair with
            // "sales.CUSTOMER". When several target tables share a name, the first in list order
            // wins.
            var targetTable = targetSchema.Tables.FirstOrDefault(t => 
                t.TableName.Equals(sourceTable.TableName, StringComparison.OrdinalIgnoreCase));

            // order is advanced when the mapping is created, before the column check. A pair that
            // is later dropped still uses a number: if the first matched pair shares no columns
            // and the second does, the kept mapping gets ExecutionOrder 2.
            if (targetTable != null)
            {
                var mapping = new TableMapping
                {
                    SourceTable = sourceTable.FullName,
                    TargetTable = targetTable.FullName,
                    Confidence = MappingConfidence.Medium,
                    AiReasoning = "Matched by table name (fallback matching)",
                    ExecutionOrder = order++
                };

                foreach (var sourceCol in sourceTable.Columns)
                {
                    var targetCol = targetTable.Columns.FirstOrDefault(c => 
                        c.ColumnName.Equals(sourceCol.ColumnName, StringComparison.OrdinalIgnoreCase));

                    if (targetCol != null)
                    {
                        // The DataType comparison is ordinal and case-sensitive, so "int" against
                        // "INT" sets the flag. MaxLength is not compared, so nvarchar(50) against
                        // nvarchar(100) does not. No TransformExpression is filled in, so a
                        // flagged column has no expression.
                        mapping.ColumnMappings.Add(new ColumnMapping
                        {
                            SourceColumn = sourceCol.ColumnName,
                            TargetColumn = targetCol.ColumnName,
                            Confidence = MappingConfidence.Medium,
                            AiReasoning = "Matched by column name",
                            RequiresTransformation = sourceCol.DataType != targetCol.DataType
                        });
                    }
                }

                // A table pair with no column names in common is dropped completely, not returned
                // as a mapping with zero columns.
                if (mapping.ColumnMappings.Any())
                    mappings.Add(mapping);
            }
        }

        return mappings;
    }

    /// <summary>
    /// A missing key and a JSON null both return null, which lets each caller's ?? default apply in
    /// either case.
    /// </summary>
    private static string? GetJsonStringValue(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
            return null;
            
        // Numbers, booleans, objects and arrays are turned into text instead of being rejected, so
        // a reply such as "confidence": 3 gives "3", which ParseConfidence then maps to Medium.
        return prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString(),
            JsonValueKind.Number => prop.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => null,
            _ => prop.ToString()
        };
    }

    /// <summary>
    /// Only whole numbers that fit in Int32 are accepted, whether given as a number or as a numeric
    /// string. For example, 3 and "3" both give 3, while 2.5, 3000000000 or "three" give null, and
    /// the caller then uses its own counter.
    /// </summary>
    private static int? GetJsonIntValue(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
            return null;
            
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt32(out var num) => num,
            JsonValueKind.String when int.TryParse(prop.GetString(), out var val) => val,
            _ => null
        };
    }

    #endregion
}
