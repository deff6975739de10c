using Bunit;
using CyroDex.Core.Enums;
using CyroDex.Maui;
using CyroDex.UI.Pages;

namespace CyroDex.Tests;

/// <summary>
/// The pages rendered with the services of MauiProgram.CreateMauiApp(), as the app joins them.
/// </summary>
[Collection("ActiveProvider")]
public class PageTests : BunitContext
{
    private readonly AiStandInFixture _ai;

    public PageTests(AiStandInFixture ai)
    {
        _ai = ai;
        Services.AddFallbackServiceProvider(MauiProgram.CreateMauiApp().Services);
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    [Fact]
    public void Connections_tests_saves_loads_and_deletes()
    {
        var page = Render<Connections>();
        var name = "Legacy " + Guid.NewGuid().ToString("N");
        var source = ".connection-panel.source";
        page.Find($"{source} input").Change(name);
        page.Find($"{source} select").Change("SQLite");
        page.FindAll($"{source} input")[1].Change(Path.Combine(TestEnvironment.DataHome, $"{Guid.NewGuid():N}.db"));
        page.Find($"{source} .btn-secondary").Click();
        page.WaitForAssertion(() => Assert.Contains("✓ Connected", page.Find($"{source} .connection-status").TextContent));

        var destination = ".connection-panel.destination";
        page.Find($"{destination} select").Change("PostgreSql");
        page.FindAll($"{destination} input")[1].Change("localhost");
        page.FindAll($"{destination} input")[2].Change("1");
        page.FindAll($"{destination} input")[3].Change("cyrodex_test");
        page.Find($"{destination} .btn-secondary").Click();
        page.WaitForAssertion(() => Assert.Contains("Could not connect to the database", page.Find($"{destination} .error-message").TextContent));
        Assert.True(page.Find(".save-section .btn-primary").HasAttribute("disabled"));

        page.Find($"{destination} select").Change("SQLite");
        page.FindAll($"{destination} input")[1].Change(Path.Combine(TestEnvironment.DataHome, $"{Guid.NewGuid():N}.db"));
        page.Find($"{destination} .btn-secondary").Click();
        page.WaitForAssertion(() => Assert.False(page.Find(".save-section .btn-primary").HasAttribute("disabled")));

        page.Find($"{source} .btn-outline").Click();
        page.WaitForAssertion(() => Assert.Contains(name, page.Find(".saved-connections").TextContent));
        page.Find($"{source} input").Change("edited");
        var card = page.FindAll(".saved-connection-card").Single(c => c.TextContent.Contains(name));
        card.QuerySelector(".btn-sm:not(.btn-danger)")!.Click();
        Assert.Equal(name, page.Find($"{source} input").GetAttribute("value"));

        page.FindAll(".saved-connection-card").Single(c => c.TextContent.Contains(name)).QuerySelector(".btn-danger")!.Click();
        page.WaitForAssertion(() => Assert.DoesNotContain(page.FindAll(".saved-connection-card"), c => c.TextContent.Contains(name)));
    }

    [Fact]
    public async Task AiSettings_tests_keys_saves_activates_and_deletes()
    {
        var page = Render<AiSettings>();
        var standIn = _ai.Config(AiProviderType.Anthropic);
        page.Find("select").Change("Anthropic");
        Assert.Contains("claude-3-haiku-20240307", page.FindAll("select")[1].TextContent);
        page.FindAll("input")[1].Change(standIn.Endpoint);
        page.Find(".btn-secondary").Click();
        page.WaitForAssertion(() => Assert.Contains("✗ Failed", page.Find(".connection-status").TextContent));
        Assert.True(page.Find(".btn-outline").HasAttribute("disabled"));

        page.Find("input[type=password]").Change("any-key");
        page.Find(".btn-secondary").Click();
        page.WaitForAssertion(() => Assert.Contains("✓ Key accepted", page.Find(".connection-status").TextContent));

        page.Find(".btn-outline").Click();
        var card = page.WaitForElement(".saved-provider-card:not(.active)");
        Assert.Contains(standIn.Endpoint, card.TextContent);
        card.QuerySelector(".btn-sm:not(.btn-danger)")!.Click();
        page.WaitForAssertion(() => Assert.Contains("✓ Active", page.Find(".saved-provider-card.active").TextContent));
        var active = await _ai.Settings.GetActiveAiProviderAsync();
        Assert.Equal((AiProviderType.Anthropic, "any-key", standIn.Endpoint), (active!.ProviderType, active.ApiKey, active.Endpoint));

        page.Find(".saved-provider-card.active .btn-danger").Click();
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".saved-provider-card.active")));
        Assert.Null(await _ai.Settings.GetActiveAiProviderAsync());
    }
}
