using System.Runtime.CompilerServices;

namespace CyroDex.Tests;

/// <summary>
/// Points LocalApplicationData (where SettingsService keeps settings.db) at a fresh temporary
/// folder for the whole test run, before any test creates a service.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "cyrodex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }
}
