using CyroDex.Data.Services;

namespace CyroDex.Tests;

public class SettingsServiceTests
{
    [Fact]
    public async Task Settings_live_under_the_test_data_folder()
    {
        await new SettingsService().GetSavedConnectionsAsync();
        Assert.True(File.Exists(Path.Combine(TestEnvironment.DataHome, "CyroDex", "settings.db")));
    }
}
