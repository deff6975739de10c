/*
 * Round-trips AI provider configurations, database connections and assistance documents through
 * SettingsService. It checks that activating one provider deactivates the other, that saving an
 * existing Id overwrites the stored entry instead of adding a second one, and that deletes remove
 * entries. The store lives under the temporary data folder that TestEnvironment sets up for the
 * test run. The class shares the "ActiveProvider" collection because it changes the active
 * provider, which the analyzer tests also rely on.
 */
using CyroDex.Core.Enums;
using CyroDex.Core.Models;
using CyroDex.Data.Services;

namespace CyroDex.Tests;

[Collection("ActiveProvider")]
public class SettingsServiceTests
{
    /// <summary>
    /// No constructor arguments are passed; the store's location comes from the environment, which
    /// is set before any test runs.
    /// </summary>
    private readonly SettingsService _settings = new();

    [Fact]
    public async Task Providers_round_trip_with_one_active_at_a_time()
    {
        // The non-ASCII character checks that the key is stored and read back unchanged.
        var first = new AiProviderConfig { ProviderType = AiProviderType.Anthropic, ApiKey = "key-ä1", ModelId = "claude-3-haiku-20240307" };
        var second = new AiProviderConfig { ProviderType = AiProviderType.Ollama, Endpoint = "http://localhost:11434" };
        await _settings.SaveAiProviderAsync(first);
        await _settings.SaveAiProviderAsync(second);

        await _settings.SetActiveAiProviderAsync(first.Id);
        Assert.Equal(first.Id, (await _settings.GetActiveAiProviderAsync())!.Id);
        // Activating the second provider must replace the first as the single active one.
        await _settings.SetActiveAiProviderAsync(second.Id);
        var active = await _settings.GetActiveAiProviderAsync();
        Assert.Equal((second.Id, AiProviderType.Ollama, "http://localhost:11434"), (active!.Id, active.ProviderType, active.Endpoint));

        var saved = (await _settings.GetAiProvidersAsync()).Single(p => p.Id == first.Id);
        // After the switch, the first provider reads back with IsActive false, but its key and
        // model are kept.
        Assert.Equal(("key-ä1", "claude-3-haiku-20240307", false), (saved.ApiKey, saved.ModelId, saved.IsActive));

        first.ApiKey = "changed";
        // Saving under the same Id updates the entry. Single would throw if a duplicate had been
        // added.
        await _settings.SaveAiProviderAsync(first);
        Assert.Equal("changed", (await _settings.GetAiProvidersAsync()).Single(p => p.Id == first.Id).ApiKey);

        await _settings.DeleteAiProviderAsync(second.Id);
        // Deleting the active provider leaves no provider active rather than promoting another
        // one.
        Assert.Null(await _settings.GetActiveAiProviderAsync());
        Assert.DoesNotContain(await _settings.GetAiProvidersAsync(), p => p.Id == second.Id);
    }

    [Fact]
    public async Task Connections_and_documents_round_trip()
    {
        var connection = new DatabaseConnection
        {
            Name = "Old CRM", DatabaseType = DatabaseType.PostgreSql, Server = "localhost", Port = 5432,
            Database = "crm", Username = "me", Password = "s3cret", IsSource = true
        };
        await _settings.SaveConnectionAsync(connection);
        // The second save stores the empty password too, so an empty value overwrites the earlier
        // one instead of keeping it.
        connection.Password = "";
        await _settings.SaveConnectionAsync(connection);
        var read = (await _settings.GetSavedConnectionsAsync()).Single(c => c.Id == connection.Id);
        Assert.Equal(("Old CRM", DatabaseType.PostgreSql, 5432, "crm", "me", "", true),
            (read.Name, read.DatabaseType, read.Port, read.Database, read.Username, read.Password, read.IsSource));

        var document = new AssistanceDocument
        {
            FileName = "dictionary.md", FileType = ".md", FileSizeBytes = 12, Content = "Cust = customer",
            DocumentType = DocumentType.DataDictionary, Summary = "terms"
        };
        await _settings.SaveAssistanceDocumentAsync(document);
        var doc = (await _settings.GetAssistanceDocumentsAsync()).Single(d => d.Id == document.Id);
        // FileSizeBytes is compared as 12L because it is a long.
        Assert.Equal(("dictionary.md", ".md", 12L, "Cust = customer", DocumentType.DataDictionary, "terms"),
            (doc.FileName, doc.FileType, doc.FileSizeBytes, doc.Content, doc.DocumentType, doc.Summary));

        // Both deletes are checked against fresh reads, so removal is confirmed in the store and
        // not only in memory.
        await _settings.DeleteConnectionAsync(connection.Id);
        await _settings.DeleteAssistanceDocumentAsync(document.Id);
        Assert.DoesNotContain(await _settings.GetSavedConnectionsAsync(), c => c.Id == connection.Id);
        Assert.DoesNotContain(await _settings.GetAssistanceDocumentsAsync(), d => d.Id == document.Id);
    }
}
