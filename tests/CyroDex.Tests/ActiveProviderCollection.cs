using CyroDex.Core.Enums;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Schema;
using CyroDex.Data.Services;
using CyroDex.Stubs.AiStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CyroDex.Tests;

/// <summary>
/// Tests that depend on which AI provider is active (the setting is global in the shared store) run
/// in this collection, one at a time.
/// </summary>
[CollectionDefinition("ActiveProvider", DisableParallelization = true)]
public class ActiveProviderCollection : ICollectionFixture<AiStandInFixture>;

/// <summary>
/// The AI stand-in, and a responder whose chat replies hold no JSON, both on free ports.
/// </summary>
public sealed class AiStandInFixture : IAsyncLifetime
{
    private WebApplication _standIn = null!;
    private WebApplication _noJson = null!;

    public SettingsService Settings { get; } = new();

    public async Task InitializeAsync()
    {
        _standIn = await StandIn.StartAsync(0);
        _noJson = WebApplication.CreateSlimBuilder().Build();
        _noJson.Urls.Add("http://127.0.0.1:0");
        _noJson.MapPost("/chat/completions", () => Results.Json(new { choices = new[] { new { message = new { content = "Mapped } what I could { without JSON" } } } }));
        await _noJson.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _standIn.DisposeAsync();
        await _noJson.DisposeAsync();
    }

    /// <summary>
    /// A config of the type pointed at the stand-in, with the Endpoint a user would enter.
    /// </summary>
    public AiProviderConfig Config(AiProviderType type, string key = "test-key") => new()
    {
        ProviderType = type,
        ApiKey = key,
        Endpoint = _standIn.Urls.First() + (type == AiProviderType.OpenAI ? "/v1" : ""),
        ModelId = new AiProviderConfig { ProviderType = type }.AvailableModels[0]
    };

    public AiProviderConfig NoJsonConfig() => new() { ProviderType = AiProviderType.OpenAI, ApiKey = "k", Endpoint = _noJson.Urls.First(), ModelId = "gpt-4o" };

    /// <summary>
    /// Saves the config and makes it the active provider; null leaves none active.
    /// </summary>
    public async Task ActivateAsync(AiProviderConfig? config)
    {
        if (config != null) await Settings.SaveAiProviderAsync(config);
        await Settings.SetActiveAiProviderAsync(config?.Id ?? Guid.NewGuid());
    }
}

/// <summary>
/// Source and target schemas: Customers match by name, order_items and OrderItems after setting
/// case, underscore and plural aside; AuditLog and Products have no partner. Email and Id differ in type.
/// </summary>
internal static class TestSchemas
{
    public static DatabaseSchema Source => Schema("dbo", ("Customers", "Id:int,FirstName:varchar,Email:varchar"), ("order_items", "Id:int,Qty:int"), ("AuditLog", "Id:int"));
    public static DatabaseSchema Target => Schema("sales", ("Customers", "Id:int,first_name:varchar,Email:text"), ("OrderItems", "Id:bigint,Qty:int"), ("Products", "Id:int"));

    private static DatabaseSchema Schema(string schema, params (string Table, string Columns)[] tables) => new()
    {
        DatabaseName = schema,
        Tables = tables.Select(t => new TableSchema
        {
            SchemaName = schema,
            TableName = t.Table,
            Columns = t.Columns.Split(',').Select(c => c.Split(':')).Select(c => new ColumnSchema { ColumnName = c[0], DataType = c[1] }).ToList()
        }).ToList()
    };
}
