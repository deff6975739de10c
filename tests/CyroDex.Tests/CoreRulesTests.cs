/*
 * Checks TokenEstimator, SchemaSummarizer and MigrationService's plan ordering and script preview
 * on in-memory objects. The expected values pin exact numbers and text, so any change to the
 * estimates, the ranking or the script layout shows here. Table builds synthetic tables whose
 * columns are named c0, c1 and so on, so the column choice can be read off by name.
 */
using CyroDex.Core.Models;
using CyroDex.Core.Models.Mapping;
using CyroDex.Core.Models.Schema;
using CyroDex.Core.Services;
using CyroDex.Data.Services;

namespace CyroDex.Tests;

public class CoreRulesTests
{
    [Fact]
    public void TokenEstimator_counts_limits_and_truncates()
    {
        // Exact estimates: an empty string costs 0, nine characters cost 13, and the two-argument
        // form with two four-character strings costs 22.
        Assert.Equal(0, TokenEstimator.EstimateTokens(""));
        Assert.Equal(13, TokenEstimator.EstimateTokens("123456789"));
        Assert.Equal(22, TokenEstimator.EstimateTokens("abcd", "abcd"));
        // A dated gpt-4o id gets 128000 and a dated gpt-4 id 8192, so model names are matched by
        // prefix; llama3 gets 8000.
        Assert.Equal(128000, TokenEstimator.GetModelLimit("gpt-4o-2024-08-06"));
        Assert.Equal(8192, TokenEstimator.GetModelLimit("gpt-4-0613"));
        Assert.Equal(8000, TokenEstimator.GetModelLimit("llama3"));
        // The budget can go negative: gpt-4 with 5000 reserved gives -808, and truncating to that
        // budget further down leaves only the marker.
        Assert.Equal(-808, TokenEstimator.GetAvailableContentTokens("gpt-4", 5000));
        // The same 20000 characters exceed llama3's limit but fit within gpt-4o's.
        Assert.True(TokenEstimator.ExceedsLimit(new string('x', 20000), "llama3"));
        Assert.False(TokenEstimator.ExceedsLimit(new string('x', 20000), "gpt-4o"));

        // 100 lines of 99 characters joined by 99 newlines: 9999 characters in all.
        var text = string.Join("\n", Enumerable.Repeat(new string('y', 99), 100));
        // A 500-token budget cuts the text well under 2000 characters and ends it with the marker.
        var truncated = TokenEstimator.TruncateToTokenLimit(text, 500);
        Assert.EndsWith("\n\n[... truncated for token limit ...]", truncated);
        Assert.True(truncated.Length < 2000);
        // Text already within the budget comes back as the same instance.
        Assert.Same(text, TokenEstimator.TruncateToTokenLimit(text, 5000));
        Assert.Equal("\n\n[... truncated for token limit ...]", TokenEstimator.TruncateToTokenLimit(text, -808));
    }

    [Fact]
    public void SchemaSummarizer_keeps_the_important_tables_and_key_columns()
    {
        var schema = new DatabaseSchema { DatabaseName = "crm" };
        // audit_log has no rows, customers 5000 rows, 20 columns and a key, misc 10 rows; the
        // foreign key runs from the last customers column c19 to misc.
        schema.Tables.Add(Table("audit_log", 0, 3));
        schema.Tables.Add(Table("customers", 5000, 20, withKey: true));
        schema.Tables.Add(Table("misc", 10, 2));
        schema.Tables[1].ForeignKeys.Add(new ForeignKeySchema { ColumnName = "c19", ReferencedTable = "dbo.misc" });

        var config = new SchemaSummarizer.SummaryConfig { MaxTables = 2, MaxColumnsPerTable = 3 };
        var summary = SchemaSummarizer.SummarizeSchema(schema, config);
        // With MaxTables 2 the empty audit_log is left out and the large customers table ranks
        // first.
        Assert.Equal(new[] { "customers", "misc" }, summary.Tables.Select(t => t.TableName));
        // With three columns allowed, the key column c0 comes first, then the foreign-key column
        // c19 ahead of the plain c1.
        Assert.Equal(new[] { "c0", "c19", "c1" }, summary.Tables[0].Columns.Select(c => c.ColumnName));
        // Summarizing leaves the original table's 20 columns in place.
        Assert.Equal(20, schema.Tables[1].Columns.Count);

        var prompt = SchemaSummarizer.CreateSchemaPrompt(schema, "SOURCE", config);
        Assert.Contains("=== SOURCE DATABASE: crm ===", prompt);
        Assert.Contains("Total Tables: 3 (showing top 2)", prompt);
        Assert.Contains("[dbo.customers] (5,000 rows)", prompt);
        // Column line: name, type with length, NOT NULL, then markers for primary key and
        // identity.
        Assert.Contains("  - c0: nvarchar(50) NOT NULL [PK] [ID]", prompt);
        Assert.Contains("  FK: c19->dbo.misc", prompt);
        Assert.Contains("[... 1 more tables omitted ...]", prompt);

        // Budget 100000 gives 100 tables and 20 columns; one token short of twice the roomy
        // estimate drops columns to 15; a budget of 10 gives 10 tables, 5 columns and no foreign
        // keys or row counts.
        var roomy = SchemaSummarizer.AutoConfigureForTokenBudget(schema, schema, 100000);
        Assert.Equal((100, 20), (roomy.MaxTables, roomy.MaxColumnsPerTable));
        var tight = SchemaSummarizer.AutoConfigureForTokenBudget(schema, schema, SchemaSummarizer.EstimateSchemaTokens(schema, roomy) * 2 - 1);
        Assert.Equal((100, 15), (tight.MaxTables, tight.MaxColumnsPerTable));
        var minimal = SchemaSummarizer.AutoConfigureForTokenBudget(schema, schema, 10);
        Assert.Equal((10, 5, false, false), (minimal.MaxTables, minimal.MaxColumnsPerTable, minimal.IncludeForeignKeys, minimal.IncludeRowCounts));
    }

    [Fact]
    public async Task MigrationService_orders_the_plan_and_previews_the_script()
    {
        // Only plan building and script generation are called, with empty connections and a
        // factory given null!, so neither call opens a database.
        var service = new MigrationService(new DatabaseConnectionFactory(null!));
        var mappings = new List<TableMapping>
        {
            new() { SourceTable = "main.orders", TargetTable = "dbo.Orders", ExecutionOrder = 3 },
            new() { SourceTable = "main.customers", TargetTable = "dbo.Customers", ColumnMappings =
            {
                new() { SourceColumn = "name", TargetColumn = "FullName" },
                new() { SourceColumn = "email", TargetColumn = "Email", TransformExpression = "LOWER([email])" }
            } }
        };
        var plan = await service.CreateMigrationPlanAsync(new DatabaseConnection(), new DatabaseConnection(), mappings);
        // The plan keeps the input order: orders keeps its ExecutionOrder of 3 and customers, left
        // at its default, gets 2.
        Assert.Equal(new[] { 3, 2 }, plan.TableMappings.Select(m => m.ExecutionOrder));
        Assert.Equal(Core.Enums.MigrationStatus.NotStarted, plan.Status);

        var script = await service.GenerateMigrationScriptAsync(plan);
        // The script follows ExecutionOrder, so customers (2) comes before orders (3) although the
        // plan lists orders first.
        Assert.True(script.IndexOf("-- Table: main.customers -> dbo.Customers") < script.IndexOf("-- Table: main.orders -> dbo.Orders"));
        // Carriage returns are removed so the checks hold with either newline style; a column with
        // a TransformExpression is selected through it and aliased to its target column, the
        // others by source name.
        Assert.Contains("INSERT INTO dbo.Customers (\n    [FullName],\n    [Email]\n)", script.Replace("\r", ""));
        Assert.Contains("    [name],\n    LOWER([email]) AS [Email]\nFROM main.customers;\nGO", script.Replace("\r", ""));
    }

    private static TableSchema Table(string name, long rows, int columns, bool withKey = false)
    {
        var table = new TableSchema { TableName = name, RowCount = rows };
        // Only c0 is NOT NULL, and with withKey it is also primary key and identity.
        for (var i = 0; i < columns; i++)
            table.Columns.Add(new ColumnSchema { ColumnName = $"c{i}", DataType = "nvarchar", MaxLength = 50, IsNullable = i > 0, IsPrimaryKey = withKey && i == 0, IsIdentity = withKey && i == 0 });
        if (withKey) table.PrimaryKey = new PrimaryKeySchema { Columns = { "c0" } };
        return table;
    }
}
