/*
 * Shrinks a database schema into a smaller copy and then into compact prompt text, so that two
 * schemas fit an AI token budget. SummarizeSchema ranks tables by a heuristic score, keeps the top
 * MaxTables and trims each table to its key columns first. CreateSchemaPrompt renders that copy as
 * text but reports its totals from the full schema. AutoConfigureForTokenBudget repeats that
 * rendering and the TokenEstimator estimate over shrinking limits until source and target fit.
 */
using System.Text;
using CyroDex.Core.Models.Schema;

namespace CyroDex.Core.Services;

/// <summary>
/// Summarizes database schemas to fit within token limits for AI context.
/// Prioritizes important tables and columns for better AI understanding.
/// </summary>
public class SchemaSummarizer
{
    // Default limits for a schema summary
    private const int DefaultMaxTables = 50;
    private const int DefaultMaxColumnsPerTable = 15;
    private const int DefaultMaxTokens = 50000;
    
    /// <summary>
    /// Creates a token-optimized summary of a database schema.
    /// </summary>
    public static DatabaseSchema SummarizeSchema(
        DatabaseSchema schema,
        SummaryConfig? config = null)
    {
        // A null config means all defaults: 50 tables, 15 columns, and row counts and foreign keys
        // included.
        config ??= new SummaryConfig();
        
        // Score and sort tables by importance
        var rankedTables = PrioritizeTables(schema.Tables, config);
        
        // Take top N tables
        var selectedTables = rankedTables.Take(config.MaxTables).ToList();
        
        // Summarize each table's columns
        var summarizedTables = selectedTables
            .Select(t => SummarizeTable(t, config.MaxColumnsPerTable, config.IncludeForeignKeys))
            .ToList();
        
        // The result is a new schema, but its ColumnSchema objects and any kept ForeignKeys list
        // are the same instances as in the input, so editing them also edits the original.
        return new DatabaseSchema
        {
            ConnectionId = schema.ConnectionId,
            DatabaseName = schema.DatabaseName,
            AnalyzedAt = schema.AnalyzedAt,
            Tables = summarizedTables
        };
    }
    
    /// <summary>
    /// Creates a text summary suitable for AI prompts.
    /// </summary>
    public static string CreateSchemaPrompt(
        DatabaseSchema schema, 
        string label,
        SummaryConfig? config = null)
    {
        config ??= new SummaryConfig();
        var summarized = SummarizeSchema(schema, config);
        
        var sb = new StringBuilder();
        // Totals come from the unsummarized schema; e.g. 120 tables with MaxTables 50 prints
        // "Total Tables: 120 (showing top 50)".
        sb.AppendLine($"=== {label} DATABASE: {summarized.DatabaseName} ===");
        sb.AppendLine($"Total Tables: {schema.TotalTableCount}" + 
            (schema.TotalTableCount > summarized.Tables.Count 
                ? $" (showing top {summarized.Tables.Count})" 
                : ""));
        
        // The row total line is skipped when row counts are turned off or the summed total is
        // zero.
        if (config.IncludeRowCounts && schema.TotalRowCount > 0)
        {
            sb.AppendLine($"Total Rows: {schema.TotalRowCount:N0}");
        }
        sb.AppendLine();

        foreach (var table in summarized.Tables)
        {
            // Compact table header
            sb.Append($"[{table.FullName}]");
            if (config.IncludeRowCounts && table.RowCount > 0)
            {
                sb.Append($" ({table.RowCount:N0} rows)");
            }
            sb.AppendLine();
            
            // Columns in compact format
            foreach (var col in table.Columns)
            {
                // e.g. a non-null identity key column Id of type int renders as "  - Id: int NOT
                // NULL [PK] [ID]".
                var pk = col.IsPrimaryKey ? " [PK]" : "";
                var identity = col.IsIdentity ? " [ID]" : "";
                var nullable = col.IsNullable ? "" : " NOT NULL";
                var typeInfo = FormatDataType(col);
                
                sb.AppendLine($"  - {col.ColumnName}: {typeInfo}{nullable}{pk}{identity}");
            }
            
            // Foreign keys
            if (config.IncludeForeignKeys && table.ForeignKeys.Any())
            {
                // Each foreign key becomes column->referenced table, e.g. "CustomerId->Customers,
                // RegionId->Regions".
                var fkRefs = string.Join(", ", 
                    table.ForeignKeys.Select(fk => $"{fk.ColumnName}->{fk.ReferencedTable}"));
                sb.AppendLine($"  FK: {fkRefs}");
            }
            
            sb.AppendLine();
        }
        
        // e.g. 120 tables with 50 shown adds a line saying 70 more tables were omitted.
        if (schema.Tables.Count > summarized.Tables.Count)
        {
            sb.AppendLine($"[... {schema.Tables.Count - summarized.Tables.Count} more tables omitted ...]");
        }
        
        return sb.ToString();
    }
    
    /// <summary>
    /// Creates a minimal summary with just table names and key info.
    /// Useful for very large schemas.
    /// </summary>
    public static string CreateTableNamesSummary(DatabaseSchema schema)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Database: {schema.DatabaseName} ({schema.Tables.Count} tables)");
        sb.AppendLine("Tables:");
        
        // Lists every table, sorted by name, with no ranking or limit, so its length grows with
        // the schema.
        foreach (var table in schema.Tables.OrderBy(t => t.TableName))
        {
            sb.AppendLine($"  - {table.FullName} ({table.RowCount:N0} rows, {table.Columns.Count} cols)");
        }
        
        return sb.ToString();
    }
    
    /// <summary>
    /// Estimates how many tokens a schema summary will use.
    /// </summary>
    public static int EstimateSchemaTokens(DatabaseSchema schema, SummaryConfig? config = null)
    {
        // Builds the full prompt and estimates from its length; the label changes the header by
        // only a few characters.
        var prompt = CreateSchemaPrompt(schema, "ESTIMATE", config);
        return TokenEstimator.EstimateTokens(prompt);
    }
    
    /// <summary>
    /// Auto-configures summary settings based on token budget.
    /// </summary>
    public static SummaryConfig AutoConfigureForTokenBudget(
        DatabaseSchema sourceSchema, 
        DatabaseSchema targetSchema, 
        int tokenBudget)
    {
        // One config object is mutated and returned, so the caller gets the first limits that fit.
        var config = new SummaryConfig();
        
        // Progressively reduce until it fits
        var tableLimits = new[] { 100, 75, DefaultMaxTables, 30, 20, DefaultMaxColumnsPerTable, 10 };
        var columnLimits = new[] { 20, DefaultMaxColumnsPerTable, 10, 8, 5 };
        
        // Columns shrink before tables: 100 tables is tried with 20, 15, 10, 8 and 5 columns
        // before moving to 75, which gives up to 35 tries, each rendering both prompts.
        foreach (var maxTables in tableLimits)
        {
            foreach (var maxCols in columnLimits)
            {
                config.MaxTables = maxTables;
                config.MaxColumnsPerTable = maxCols;
                
                var sourceTokens = EstimateSchemaTokens(sourceSchema, config);
                var targetTokens = EstimateSchemaTokens(targetSchema, config);
                
                // The budget covers both prompts together; e.g. 30,000 plus 25,000 tokens fails a
                // 50,000 budget, so the next, smaller pair is tried.
                if (sourceTokens + targetTokens <= tokenBudget)
                {
                    return config;
                }
            }
        }
        
        // Last resort: minimal summary
        config.MaxTables = 10;
        config.MaxColumnsPerTable = 5;
        config.IncludeForeignKeys = false;
        config.IncludeRowCounts = false;
        
        return config;
    }
    
    /// <summary>
    /// Prioritizes tables by importance score.
    /// </summary>
    private static IEnumerable<TableSchema> PrioritizeTables(
        List<TableSchema> tables, 
        SummaryConfig config)
    {
        // Highest score comes first. OrderByDescending is stable, so tables with equal scores keep
        // their input order, and scoring happens lazily when the result is enumerated.
        return tables
            .Select(t => new { Table = t, Score = CalculateTablePriority(t, config) })
            .OrderByDescending(x => x.Score)
            .Select(x => x.Table);
    }
    
    /// <summary>
    /// Adds independent bonuses and one penalty; e.g. CustomerOrders with 9,999 rows, two foreign
    /// keys and a PK column scores 40 from log10(10,000)*10, plus 10, 20 and 30 for "customer", for
    /// a total of 100.
    /// </summary>
    private static double CalculateTablePriority(TableSchema table, SummaryConfig config)
    {
        double score = 0;
        
        // Row count factor (tables with more data are more important)
        if (config.PrioritizeByRowCount && table.RowCount > 0)
        {
            // Log scale to not over-weight huge tables
            score += Math.Log10(table.RowCount + 1) * 10;
        }
        
        // Priority patterns
        if (config.PriorityTablePatterns != null)
        {
            foreach (var pattern in config.PriorityTablePatterns)
            {
                // Matches on TableName only, ignoring case; the +100 applies once even if several
                // patterns match.
                if (table.TableName.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                {
                    score += 100; // High priority match
                    break;
                }
            }
        }
        
        // Foreign key count (more relationships = more important)
        score += table.ForeignKeys.Count * 5;
        
        // Has primary key
        if (table.Columns.Any(c => c.IsPrimaryKey))
        {
            score += 20;
        }
        
        // Penalize system/audit tables slightly
        var name = table.TableName.ToLowerInvariant();
        // These are plain substring checks, so names such as catalog or blog also take the -50
        // through "log".
        if (name.Contains("audit") || name.Contains("log") || name.Contains("history") ||
            name.Contains("archive") || name.StartsWith("sys") || name.StartsWith("__"))
        {
            score -= 50;
        }
        
        // Boost business-relevant tables
        var businessPatterns = new[] { "account", "customer", "client", "contact", "order", 
            "product", "invoice", "employee", "user", "vendor", "contract", "service" };
        // Only the first matching business word counts, so this boost is at most 30.
        foreach (var pattern in businessPatterns)
        {
            if (name.Contains(pattern))
            {
                score += 30;
                break;
            }
        }
        
        return score;
    }
    
    /// <summary>
    /// Creates a summarized version of a table.
    /// </summary>
    private static TableSchema SummarizeTable(
        TableSchema table, 
        int maxColumns,
        bool includeForeignKeys)
    {
        // Prioritize columns: PK, FK, then regular columns
        var fkColumnNames = table.ForeignKeys.Select(fk => fk.ColumnName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        
        // PK columns rank 2, foreign key columns 1 and others 0, with ties ordered by name; e.g.
        // with a limit of 3, the columns Id (PK), CustomerId (FK), Amount, Notes and Zip keep Id,
        // CustomerId and Amount.
        var prioritizedColumns = table.Columns
            .OrderByDescending(c => c.IsPrimaryKey ? 2 : (fkColumnNames.Contains(c.ColumnName) ? 1 : 0))
            .ThenBy(c => c.ColumnName)
            .Take(maxColumns)
            .ToList();
        
        // PrimaryKey and Indexes are not copied, so the summarized table has none; its FK list is
        // either the original list or an empty one.
        return new TableSchema
        {
            SchemaName = table.SchemaName,
            TableName = table.TableName,
            RowCount = table.RowCount,
            Description = table.Description,
            Columns = prioritizedColumns,
            ForeignKeys = includeForeignKeys 
                ? table.ForeignKeys 
                : new List<ForeignKeySchema>()
        };
    }
    
    /// <summary>
    /// Formats data type with size info for compact display.
    /// </summary>
    private static string FormatDataType(ColumnSchema col)
    {
        // Lengths 1 through 9,999 are shown only for char and binary types, e.g. nvarchar with 50
        // gives nvarchar(50); any other length prints the bare type.
        if (col.MaxLength.HasValue && col.MaxLength.Value > 0 && col.MaxLength.Value < 10000)
        {
            if (col.DataType.Contains("char", StringComparison.OrdinalIgnoreCase) ||
                col.DataType.Contains("binary", StringComparison.OrdinalIgnoreCase))
            {
                return $"{col.DataType}({col.MaxLength})";
            }
        }
        
        // Needs both precision and scale and a type named exactly decimal or numeric, e.g.
        // decimal(18,2).
        if (col.Precision.HasValue && col.Scale.HasValue)
        {
            if (col.DataType.Equals("decimal", StringComparison.OrdinalIgnoreCase) ||
                col.DataType.Equals("numeric", StringComparison.OrdinalIgnoreCase))
            {
                return $"{col.DataType}({col.Precision},{col.Scale})";
            }
        }
        
        return col.DataType;
    }
    
    /// <summary>
    /// A null PriorityTablePatterns gives no pattern bonus; the other defaults come from the class
    /// constants.
    /// </summary>
    public class SummaryConfig
    {
        public int MaxTables { get; set; } = DefaultMaxTables;
        public int MaxColumnsPerTable { get; set; } = DefaultMaxColumnsPerTable;
        public int MaxTokens { get; set; } = DefaultMaxTokens;
        public bool IncludeRowCounts { get; set; } = true;
        public bool IncludeForeignKeys { get; set; } = true;
        public bool PrioritizeByRowCount { get; set; } = true;
        public List<string>? PriorityTablePatterns { get; set; }
    }
}
