using Bunit;
using CyroDex.Core.Enums;
using CyroDex.Maui;
using CyroDex.UI.Pages;

namespace CyroDex.Tests;

/// <summary>
/// The pages rendered with the services of MauiProgram.CreateMauiApp(), as the app joins them.
/// </summary>
[Collection("ActiveProvider")]
public class PageTests : BunitContext, IClassFixture<SqlServerStandInFixture>
{
    /// <summary>
    /// Upper bound for every wait on page work that finishes after an awaited service call.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly AiStandInFixture _ai;
    private readonly SqlServerStandInFixture _sqlServer;

    public PageTests(AiStandInFixture ai, SqlServerStandInFixture sqlServer)
    {
        _ai = ai;
        _sqlServer = sqlServer;
        // Any service not registered on the bUnit context itself is taken from this provider.
        Services.AddFallbackServiceProvider(MauiProgram.CreateMauiApp().Services);
        // Loose mode makes JS interop calls that were not set up return defaults instead of
        // failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    [Fact]
    public void Connections_tests_saves_loads_and_deletes()
    {
        var page = Render<Connections>();
        // A unique name lets the saved card be found among connections left by other runs.
        var name = "Legacy " + Guid.NewGuid().ToString("N");
        var source = ".connection-panel.source";
        // First input is the name, the select the database type, the second input the SQLite path;
        // the file is written empty so the path exists when the connection is tested.
        page.Find($"{source} input").Change(name);
        page.Find($"{source} select").Change("SQLite");
        var sourceFile = Path.Combine(TestEnvironment.DataHome, $"{Guid.NewGuid():N}.db");
        File.WriteAllBytes(sourceFile, []);
        page.FindAll($"{source} input")[1].Change(sourceFile);
        page.Find($"{source} .btn-secondary").Click();
        page.WaitForAssertion(() => Assert.Contains("✓ Connected", page.Find($"{source} .connection-status").TextContent), Wait);

        var destination = ".connection-panel.destination";
        // PostgreSQL at port 1 fails its test and shows the error, and Save stays disabled after
        // that failure.
        page.Find($"{destination} select").Change("PostgreSql");
        page.FindAll($"{destination} input")[1].Change("localhost");
        page.FindAll($"{destination} input")[2].Change("1");
        page.FindAll($"{destination} input")[3].Change("cyrodex_test");
        page.Find($"{destination} .btn-secondary").Click();
        page.WaitForAssertion(() => Assert.Contains("Could not connect to the database", page.Find($"{destination} .error-message").TextContent), Wait);
        Assert.True(page.Find(".save-section .btn-primary").HasAttribute("disabled"));

        // Switching the destination to an existing SQLite file and testing it enables Save.
        page.Find($"{destination} select").Change("SQLite");
        var destinationFile = Path.Combine(TestEnvironment.DataHome, $"{Guid.NewGuid():N}.db");
        File.WriteAllBytes(destinationFile, []);
        page.FindAll($"{destination} input")[1].Change(destinationFile);
        page.Find($"{destination} .btn-secondary").Click();
        page.WaitForAssertion(() => Assert.False(page.Find(".save-section .btn-primary").HasAttribute("disabled")), Wait);

        // Saving adds a card with the unique name to the saved connections list.
        page.Find($"{source} .btn-outline").Click();
        page.WaitForAssertion(() => Assert.Contains(name, page.Find(".saved-connections").TextContent), Wait);
        // The name is edited after saving; loading the card with its non-delete button must bring
        // back the saved name.
        page.Find($"{source} input").Change("edited");
        var card = page.FindAll(".saved-connection-card").Single(c => c.TextContent.Contains(name));
        card.QuerySelector(".btn-sm:not(.btn-danger)")!.Click();
        Assert.Equal(name, page.Find($"{source} input").GetAttribute("value"));

        // The card's delete button removes it from the list.
        page.FindAll(".saved-connection-card").Single(c => c.TextContent.Contains(name)).QuerySelector(".btn-danger")!.Click();
        page.WaitForAssertion(() => Assert.DoesNotContain(page.FindAll(".saved-connection-card"), c => c.TextContent.Contains(name)), Wait);
    }

    [Fact]
    public async Task AiSettings_tests_keys_saves_activates_and_deletes()
    {
        // Every saved provider is deleted first, so the card counts below are exact.
        foreach (var saved in await _ai.Settings.GetAiProvidersAsync())
            await _ai.Settings.DeleteAiProviderAsync(saved.Id);
        var page = Render<AiSettings>();
        var standIn = _ai.Config(AiProviderType.Anthropic);
        page.Find("select").Change("Anthropic");
        // Choosing Anthropic fills the model select with that provider's models.
        Assert.Contains("claude-3-haiku-20240307", page.FindAll("select")[1].TextContent);
        page.FindAll("input")[1].Change(standIn.Endpoint);
        // Testing without a key fails, and the outline Save button stays disabled.
        page.Find(".btn-secondary").Click();
        page.WaitForAssertion(() => Assert.True(page.Find(".provider-form").TextContent.Contains("✗ Failed"), page.Find(".provider-form").TextContent), Wait);
        Assert.True(page.Find(".btn-outline").HasAttribute("disabled"));

        page.Find("input[type=password]").Change("any-key");
        page.Find(".btn-secondary").Click();
        page.WaitForAssertion(() => Assert.True(page.Find(".provider-form").TextContent.Contains("✓ Key accepted"), page.Find(".provider-form").TextContent), Wait);

        // Saving adds an inactive card with the endpoint and resets the form to OpenAI, an empty
        // key and no test result.
        page.Find(".btn-outline").Click();
        var card = page.WaitForElement(".saved-provider-card:not(.active)");
        Assert.Contains(standIn.Endpoint, card.TextContent);
        Assert.Equal(("OpenAI", ""), (page.Find("select").GetAttribute("value"), page.Find("input[type=password]").GetAttribute("value") ?? ""));
        Assert.DoesNotContain("Key accepted", page.Find(".provider-form").TextContent);
        // Ollama is saved without a key test, so two cards now exist.
        page.Find("select").Change("Ollama");
        page.Find(".btn-outline").Click();
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".saved-provider-card").Count), Wait);
        card = page.FindAll(".saved-provider-card").Single(c => c.TextContent.Contains("Anthropic"));
        // Activating the Anthropic card makes it the settings' active provider, with the key and
        // endpoint entered on the form.
        card.QuerySelector(".btn-sm:not(.btn-danger)")!.Click();
        page.WaitForAssertion(() => Assert.Contains("✓ Active", page.Find(".saved-provider-card.active").TextContent), Wait);
        var active = await _ai.Settings.GetActiveAiProviderAsync();
        Assert.Equal((AiProviderType.Anthropic, "any-key", standIn.Endpoint), (active!.ProviderType, active.ApiKey, active.Endpoint));

        // Deleting the active card leaves no active provider in the settings.
        page.Find(".saved-provider-card.active .btn-danger").Click();
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".saved-provider-card.active")), Wait);
        Assert.Null(await _ai.Settings.GetActiveAiProviderAsync());
    }

    [Fact]
    public async Task Migrate_analyzes_chats_documents_previews_approves_and_executes()
    {
        var settings = _ai.Settings;
        // With no saved connections and no active provider, the first analysis stops at the
        // missing connections.
        foreach (var saved in await settings.GetSavedConnectionsAsync())
            await settings.DeleteConnectionAsync(saved.Id);
        await _ai.ActivateAsync(null);

        var page = Render<Migrate>();
        page.Find(".welcome-message .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("configure both source and destination", page.Find(".error-message").TextContent), Wait);

        var sourceFile = Path.Combine(TestEnvironment.DataHome, $"{Guid.NewGuid():N}.db");
        // The source path is saved before the file is written, so later analysis fails until the
        // tables are created below.
        await settings.SaveConnectionAsync(new() { Name = "Legacy", DatabaseType = DatabaseType.SQLite, Database = sourceFile, IsSource = true });
        var target = await _sqlServer.NewDatabaseAsync("CREATE TABLE dbo.Customers (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100) NOT NULL, Email NVARCHAR(200))");
        target.Name = "New CRM";
        await settings.SaveConnectionAsync(target);
        page = Render<Migrate>();
        page.Find(".welcome-message .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("configure an AI provider", page.Find(".error-message").TextContent), Wait);

        await _ai.ActivateAsync(_ai.Config(AiProviderType.OpenAI));
        page = Render<Migrate>();
        page.Find(".welcome-message .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("Error analyzing schemas", page.Find(".welcome-message .error-message").TextContent), Wait);
        await using (var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={sourceFile}"))
            await Dapper.SqlMapper.ExecuteAsync(db, @"
                CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT NOT NULL, email TEXT);
                INSERT INTO customers (name, email) VALUES ('Ada', 'ada@example.com'), ('Bob', NULL);");
        // After the source table is written, analysis with a description is done when the action
        // panel shows and no thinking indicator remains.
        page.Find(".welcome-message textarea").Input("customer records");
        page.Find(".welcome-message .btn-primary").Click();
        page.WaitForAssertion(() => Assert.True(page.FindAll(".migration-action-panel").Count == 1 && page.FindAll(".thinking").Count == 0), Wait);
        Assert.Contains("1 tables", page.Find(".schema-card.source").TextContent);
        Assert.NotEmpty(page.FindAll(".chat-message.assistant"));

        // Sending adds the user message and the reply, and the input is enabled again only once
        // the reply is in.
        var before = page.FindAll(".chat-message").Count;
        page.Find(".chat-input-area textarea").Input("What is in customers?");
        page.Find(".send-btn").Click();
        page.WaitForAssertion(() => Assert.True(page.FindAll(".chat-message").Count == before + 2 && !page.Find(".chat-input-area textarea").HasAttribute("disabled"), page.Find(".chat-messages").TextContent), Wait);
        Assert.Contains("customers", page.FindAll(".chat-message.assistant").Last().TextContent);

        // The header button opens the document panel; ten text files and one binary file are
        // uploaded in a single call.
        page.Find(".header-actions .btn").Click();
        page.WaitForComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(Wait).UploadFiles([.. Enumerable.Range(0, 10).Select(i => InputFileContent.CreateFromText("Cust means customer", $"glossary{i}.md")), InputFileContent.CreateFromBinary([0x25, 0x50, 0x44, 0x46, 0x00, 0xFF], "spec.pdf")]);
        page.WaitForAssertion(() => Assert.Contains("spec.pdf", page.Find(".documents-list").TextContent), Wait);
        // Text files are stored with their text, the binary file with empty content.
        var documents = await settings.GetAssistanceDocumentsAsync();
        Assert.Contains(documents, d => d.FileName == "glossary9.md" && d.Content == "Cust means customer");
        Assert.Contains(documents, d => d.FileName == "spec.pdf" && d.Content == "");

        // The first secondary action previews the script into the chat, the second approves every
        // mapping.
        page.FindAll(".action-buttons .btn-secondary")[0].Click();
        page.WaitForAssertion(() => Assert.Contains("INSERT INTO", page.FindAll(".chat-message.assistant").Last().TextContent), Wait);
        page.FindAll(".action-buttons .btn-secondary")[1].Click();
        Assert.Contains("All approved", page.Find(".mapping-summary").TextContent);

        // Execute copies both source rows to the target table.
        page.Find(".btn-execute").Click();
        page.WaitForAssertion(() => Assert.Contains("Migration completed successfully", page.FindAll(".chat-message.assistant").Last().TextContent), Wait);
        Assert.Contains("2 rows", page.FindAll(".chat-message.assistant").Last().TextContent);
        Assert.Equal(2, await new Data.Services.SqlServerConnectionService().GetTableRowCountAsync(target, "dbo.Customers"));

        // A second run waits on the destination's file, held for writing, while Cancel is clicked:
        // Execute stays off until that run has ended.
        await using (var hold = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(_sqlServer.DataFolder, target.Database + ".db")};Pooling=False"))
        {
            hold.Open();
            using var write = hold.BeginTransaction();
            page.Find(".btn-execute").Click();
            var cancel = page.WaitForElement(".migration-progress-overlay .btn", Wait);
            await Task.Delay(500); // the run reaches its insert, which waits on the held file
            // Right after Cancel, Execute is still disabled because the cancelled run hasn't
            // ended.
            await cancel.ClickAsync(new());
            Assert.True(page.Find(".btn-execute").HasAttribute("disabled"));
        }
        // Once the hold is released the run ends, Execute is enabled again and the progress
        // overlay is gone.
        page.WaitForAssertion(() => Assert.False(page.Find(".btn-execute").HasAttribute("disabled")), Wait);
        Assert.Empty(page.FindAll(".migration-progress-overlay"));
    }
}
