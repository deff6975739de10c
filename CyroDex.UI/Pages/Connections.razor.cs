/*
 * Backs a page where the user fills in a source and a destination database connection, tests each
 * one, saves or reloads them from stored settings, and moves on once both tests pass. Each side
 * has its own busy flag, tri-state status and error text, and TestConnection and LoadConnection
 * pick which pair to write from a bool or the stored IsSource flag. The saved list is fetched
 * again from the settings service after every save or delete, so it follows storage rather than
 * local edits.
 */
using Microsoft.AspNetCore.Components;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using CyroDex.Data.Services;

namespace CyroDex.UI.Pages;

public partial class Connections : ComponentBase
{
    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private DatabaseConnectionFactory ConnectionFactory { get; set; } = null!;

    [Inject]
    private ISettingsService SettingsService { get; set; } = null!;

    private DatabaseConnection SourceConnection { get; set; } = new()
    {
        IsSource = true,
        Name = "Source Database"
    };

    private DatabaseConnection DestinationConnection { get; set; } = new()
    {
        IsSource = false,
        Name = "Destination Database"
    };

    private List<DatabaseConnection> SavedConnections { get; set; } = new();

    private bool IsTestingSource { get; set; }
    private bool IsTestingDestination { get; set; }
    /// <summary>
    /// Null means untested or reset, true means the last test passed, false means it failed;
    /// starting a test or loading a saved entry sets it back to null.
    /// </summary>
    private bool? SourceConnectionStatus { get; set; }
    private bool? DestinationConnectionStatus { get; set; }
    private string? SourceError { get; set; }
    private string? DestinationError { get; set; }

    /// <summary>
    /// Both Name and Database need non-whitespace text; for example Name "Prod" with an empty
    /// Database gives false.
    /// </summary>
    private bool CanSaveSource => !string.IsNullOrWhiteSpace(SourceConnection.Name) &&
                                   !string.IsNullOrWhiteSpace(SourceConnection.Database);

    private bool CanSaveDestination => !string.IsNullOrWhiteSpace(DestinationConnection.Name) &&
                                        !string.IsNullOrWhiteSpace(DestinationConnection.Database);

    /// <summary>
    /// Compares against true so that an untested null status counts as not ready.
    /// </summary>
    private bool CanContinue => SourceConnectionStatus == true && DestinationConnectionStatus == true;

    protected override async Task OnInitializedAsync()
    {
        await LoadSavedConnections();
    }

    private async Task LoadSavedConnections()
    {
        SavedConnections = await SettingsService.GetSavedConnectionsAsync();
    }

    private async Task TestConnection(bool isSource)
    {
        var connection = isSource ? SourceConnection : DestinationConnection;

        if (isSource)
        {
            IsTestingSource = true;
            SourceConnectionStatus = null;
            SourceError = null;
        }
        else
        {
            IsTestingDestination = true;
            DestinationConnectionStatus = null;
            DestinationError = null;
        }

        // Forces a render now so the busy flag and the cleared result show while the test is
        // awaited.
        StateHasChanged();

        try
        {
            // The factory chooses a service for this connection; a false result and a thrown
            // exception both end as a failed status, with a fixed message or the exception text.
            var service = ConnectionFactory.GetService(connection);
            var success = await service.TestConnectionAsync(connection);

            if (isSource)
            {
                SourceConnectionStatus = success;
                if (!success)
                    SourceError = "Could not connect to the database. Please check your credentials.";
            }
            else
            {
                DestinationConnectionStatus = success;
                if (!success)
                    DestinationError = "Could not connect to the database. Please check your credentials.";
            }
        }
        catch (Exception ex)
        {
            if (isSource)
            {
                SourceConnectionStatus = false;
                SourceError = ex.Message;
            }
            else
            {
                DestinationConnectionStatus = false;
                DestinationError = ex.Message;
            }
        }
        finally
        {
            // Runs on success and on failure, so the busy flag is always cleared.
            if (isSource)
                IsTestingSource = false;
            else
                IsTestingDestination = false;
        }
    }

    private async Task SaveConnection(bool isSource)
    {
        var connection = isSource ? SourceConnection : DestinationConnection;
        // Stamps the side before saving so LoadConnection later puts the stored entry back on the
        // same side.
        connection.IsSource = isSource;

        await SettingsService.SaveConnectionAsync(connection);
        await LoadSavedConnections();
    }

    private void LoadConnection(DatabaseConnection conn)
    {
        if (conn.IsSource)
        {
            // Copies each field into a new object instead of keeping conn, so later edits on the
            // form don't change the entry held in SavedConnections; the old test result is cleared
            // because it belonged to other settings.
            SourceConnection = new DatabaseConnection
            {
                Id = conn.Id,
                Name = conn.Name,
                DatabaseType = conn.DatabaseType,
                Server = conn.Server,
                Port = conn.Port,
                Database = conn.Database,
                Username = conn.Username,
                Password = conn.Password,
                UseIntegratedSecurity = conn.UseIntegratedSecurity,
                IsSource = true
            };
            SourceConnectionStatus = null;
            SourceError = null;
        }
        else
        {
            DestinationConnection = new DatabaseConnection
            {
                Id = conn.Id,
                Name = conn.Name,
                DatabaseType = conn.DatabaseType,
                Server = conn.Server,
                Port = conn.Port,
                Database = conn.Database,
                Username = conn.Username,
                Password = conn.Password,
                UseIntegratedSecurity = conn.UseIntegratedSecurity,
                IsSource = false
            };
            DestinationConnectionStatus = null;
            DestinationError = null;
        }
    }

    /// <summary>
    /// Refetches the list after deleting so the removed entry disappears from the page.
    /// </summary>
    private async Task DeleteConnection(Guid id)
    {
        await SettingsService.DeleteConnectionAsync(id);
        await LoadSavedConnections();
    }

    private void ContinueToMigration()
    {
        // Doesn't check CanContinue itself before navigating.
        NavigationManager.NavigateTo("/migrate");
    }
}
