using System.Windows;
using RalleVex.Launcher.Services;

namespace RalleVex.Launcher;

public partial class App : Application
{
    /// <summary>
    /// The main window is created here rather than through a StartupUri, so an unsupported
    /// Windows version never builds it.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LauncherSessionLog.Initialize();
        if (!PlatformCompatibilityService.EnsureSupportedOrExit())
        {
            Shutdown();
            return;
        }

        // Setup and the self-update start the launcher with --post-install; the flag makes the
        // first update check of this start a post-install check.
        if (PostInstallUpdateService.IsRequestedByArgs(e.Args))
            PostInstallUpdateService.MarkPending();

        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        LauncherSessionLog.Shutdown($"Exit-Code {e.ApplicationExitCode}");
        base.OnExit(e);
    }
}
