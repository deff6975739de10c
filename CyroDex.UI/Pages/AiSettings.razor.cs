/*
 * Backs an AI-settings page. It holds one provider configuration being edited, the saved providers
 * read from the injected settings service, and the result of a key test. After each save, activate
 * or delete, the list is read again from the service rather than changed in place, so it always
 * shows what the service holds. Saving stores the edited configuration and then starts a new one
 * on the first entry of its model list.
 */
using Microsoft.AspNetCore.Components;
using CyroDex.Core.Enums;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Data.Providers;

namespace CyroDex.UI.Pages;

public partial class AiSettings : ComponentBase
{
    [Inject]
    private ISettingsService SettingsService { get; set; } = null!;

    [Inject]
    private AiProviderFactory AiProviderFactory { get; set; } = null!;

    private AiProviderConfig Provider { get; set; } = NewProvider();

    private List<AiProviderConfig> SavedProviders { get; set; } = new();

    private bool IsTesting { get; set; }
    private bool? KeyStatus { get; set; }
    private string? KeyError { get; set; }

    /// <summary>
    /// Ollama runs locally without a key; Azure OpenAI has no default endpoint, so it needs one.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(Provider.ModelId) &&
                            (Provider.ProviderType == AiProviderType.Ollama || !string.IsNullOrWhiteSpace(Provider.ApiKey)) &&
                            (Provider.ProviderType != AiProviderType.AzureOpenAI || !string.IsNullOrWhiteSpace(Provider.Endpoint));

    private static AiProviderConfig NewProvider()
    {
        var provider = new AiProviderConfig();
        // A new configuration starts on the first entry of its AvailableModels; First() throws if
        // that list is empty, unlike the FirstOrDefault fallback in ProviderTypeChanged.
        provider.ModelId = provider.AvailableModels.First();
        return provider;
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadSavedProviders();
    }

    private async Task LoadSavedProviders()
    {
        SavedProviders = await SettingsService.GetAiProvidersAsync();
    }

    private void ProviderTypeChanged()
    {
        // Each type has its own models, so the previous type's model no longer applies.
        Provider.ModelId = Provider.AvailableModels.FirstOrDefault() ?? string.Empty;
        // Clearing the test result keeps a key checked under the old type from showing as valid
        // for the new one.
        KeyStatus = null;
        KeyError = null;
    }

    private async Task TestKey()
    {
        IsTesting = true;
        KeyStatus = null;
        KeyError = null;
        // Renders the cleared result and the testing state before the provider call starts.
        StateHasChanged();

        try
        {
            // The result comes from the factory's provider for this configuration. A false result
            // gets a fixed message, and a thrown error becomes a failure that shows the
            // exception's message.
            KeyStatus = await AiProviderFactory.GetProvider(Provider).ValidateApiKeyAsync(Provider);
            if (KeyStatus == false)
                KeyError = "The provider refused the key or could not be reached. Please check the key and endpoint.";
        }
        catch (Exception ex)
        {
            KeyStatus = false;
            KeyError = ex.Message;
        }
        finally
        {
            // Runs on success and on error alike, so the testing state always ends.
            IsTesting = false;
        }
    }

    private async Task SaveProvider()
    {
        await SettingsService.SaveAiProviderAsync(Provider);
        // A new object replaces the one just stored, so later edits in the form do not touch the
        // saved configuration.
        Provider = NewProvider();
        KeyStatus = null;
        KeyError = null;
        await LoadSavedProviders();
    }

    private async Task SetActive(Guid id)
    {
        await SettingsService.SetActiveAiProviderAsync(id);
        await LoadSavedProviders();
    }

    private async Task DeleteProvider(Guid id)
    {
        await SettingsService.DeleteAiProviderAsync(id);
        await LoadSavedProviders();
    }
}
