/*
 * Handles an uninstall command-line switch before startup continues, shutting down when it did.
 */
using System.Windows;

namespace RalleVex.Setup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        if (InstallerEngine.TryHandleUninstall(e.Args))
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);
    }
}
