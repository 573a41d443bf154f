using System.Windows;

namespace SetupHelper;

public partial class App : Application
{
    /// <summary>
    /// Shows the status window while the 32-bit .NET 10 runtimes are checked and installed, then
    /// ends the program with exit code 0 when both are current, else 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var window = new RuntimeInstallWindow();
        window.Show();

        var success =
            await DotNetRuntimeInstaller.EnsureDotNet10RuntimesAsync();

        Shutdown(success ? 0 : 1);
    }
}
