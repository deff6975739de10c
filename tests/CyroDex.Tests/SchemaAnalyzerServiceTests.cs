using CyroDex.Core.Enums;
using CyroDex.Core.Models.Mapping;
using CyroDex.Data.Providers;
using CyroDex.Data.Services;

namespace CyroDex.Tests;

[Collection("ActiveProvider")]
public class SchemaAnalyzerServiceTests(AiStandInFixture standIn)
{
    /// <summary>
    /// The analyzer is built once, from the fixture's settings, before any provider is activated.
    /// The tests expect each later ActivateAsync call to change which provider the analyzer uses.
    /// </summary>
    private readonly SchemaAnalyzerService _analyzer = new(standIn.Settings, new AiProviderFactory());

    private async Task<List<TableMapping>> SuggestAsync(AiProviderType type)
    {
        await standIn.ActivateAsync(standIn.Config(type));
        return await _analyzer.GenerateMappingSuggestionsAsync(TestSchemas.Source, TestSchemas.Target);
    }

    [Fact]
    public async Task Suggests_mappings_referenced_tables_first_and_finds_type_issues_from_the_providers_replies()
    {
        // order_items, listed before Customers, references it (by its name without the schema, as SQLite gives it).
        var source = TestSchemas.Source;
        source.Tables.Reverse();
        // The added foreign key is what makes the referenced table come first in the expected
        // execution order.
        source.Tables[1].ForeignKeys.Add(new() { ColumnName = "Id", ReferencedTable = "Customers", ReferencedColumn = "Id" });
        await standIn.ActivateAsync(standIn.Config(AiProviderType.OpenAI));
        var mappings = await _analyzer.GenerateMappingSuggestionsAsync(source, TestSchemas.Target);

        // Execution order follows the references, not the listing order: Customers gets 1 and
        // order_items gets 2, although order_items was listed first.
        Assert.Equal(["dbo.Customers>sales.Customers High 1", "dbo.order_items>sales.OrderItems Medium 2"],
            mappings.Select(m => $"{m.SourceTable}>{m.TargetTable} {m.Confidence} {m.ExecutionOrder}"));
        // Order() sorts the column pairs, so the check does not depend on the order of the
        // provider's reply.
        Assert.Equal(["Email>Email High", "FirstName>first_name Medium", "Id>Id High"],
            mappings[0].ColumnMappings.Select(c => $"{c.SourceColumn}>{c.TargetColumn} {c.Confidence}").Order());

        var issues = await _analyzer.AnalyzePotentialIssuesAsync(source, TestSchemas.Target, mappings);
        Assert.Equal(["sales.Customers.Email Warning", "sales.OrderItems.Id Warning"], issues.Select(i => $"{i.AffectedTable}.{i.AffectedColumn} {i.Severity}"));
    }

    [Fact]
    public async Task A_reply_without_json_falls_back_to_name_matching_and_no_issues()
    {
        // The reply has a '}' before its first '{'.
        await standIn.ActivateAsync(standIn.NoJsonConfig());
        var mappings = await _analyzer.GenerateMappingSuggestionsAsync(TestSchemas.Source, TestSchemas.Target);

        var mapping = Assert.Single(mappings);
        Assert.Equal("dbo.Customers>sales.Customers Medium", $"{mapping.SourceTable}>{mapping.TargetTable} {mapping.Confidence}");
        Assert.Equal(["Id", "Email"], mapping.ColumnMappings.Select(c => c.SourceColumn));
        // By name matching, Id maps as it stands, while Email is flagged as needing a
        // transformation.
        Assert.Equal([false, true], mapping.ColumnMappings.Select(c => c.RequiresTransformation));
        Assert.Empty(await _analyzer.AnalyzePotentialIssuesAsync(TestSchemas.Source, TestSchemas.Target, mappings));
    }

    [Fact]
    public async Task Explains_a_mapping()
    {
        var mappings = await SuggestAsync(AiProviderType.OpenAI);
        // Index 1 is the order_items mapping, as the first test's ordering shows.
        var explanation = await _analyzer.ExplainMappingAsync(mappings[1]);
        Assert.Contains("dbo.order_items is mapped to sales.OrderItems with Medium confidence", explanation);
        Assert.Contains("Id → Id, Qty → Qty", explanation);
    }

    [Fact]
    public async Task Refines_mappings_with_the_users_feedback()
    {
        var mappings = await SuggestAsync(AiProviderType.AzureOpenAI);
        var refined = await _analyzer.RefineMapping(mappings, "Please map order_items to sales.Products and skip FirstName.");

        // The table the user named is retargeted with Manual confidence, while Customers keeps
        // High.
        Assert.Equal(["sales.Customers High", "sales.Products Manual"], refined.Select(m => $"{m.TargetTable} {m.Confidence}"));
        // FirstName was skipped on the user's request, so only Email and Id remain.
        Assert.Equal(["Email", "Id"], refined[0].ColumnMappings.Select(c => c.SourceColumn).Order());
    }

    [Fact]
    public async Task Without_an_active_provider_suggestions_throw_and_explain_and_refine_fall_back()
    {
        // Passing null leaves no provider active.
        await standIn.ActivateAsync(null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _analyzer.GenerateMappingSuggestionsAsync(TestSchemas.Source, TestSchemas.Target));

        var mappings = new List<TableMapping> { new() { SourceTable = "a", TargetTable = "b", AiReasoning = "Same name" } };
        // Without a provider, the explanation is the mapping's stored AiReasoning.
        Assert.Equal("Same name", await _analyzer.ExplainMappingAsync(mappings[0]));
        // Without a provider, the very same list instance is returned unchanged.
        Assert.Same(mappings, await _analyzer.RefineMapping(mappings, "skip a"));
    }
}
