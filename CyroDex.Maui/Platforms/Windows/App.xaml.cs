namespace CyroDex.Maui.WinUI;

/// <summary>
/// The Windows start: WinUI creates this application, which builds the MauiApp.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        this.InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
