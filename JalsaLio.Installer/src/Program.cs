/*
 * Starts setup: the command line picks the action. Silent install and uninstall run the engine
 * without any window and return its exit code; the interactive actions open the installer window
 * in install or uninstall mode.
 */
using System.Windows;

namespace JalsaLio.Installer;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        switch (InstallerEngine.ResolveLaunchAction(args, Environment.ProcessPath ?? ""))
        {
            case InstallerLaunchAction.SilentInstall:
                return InstallerEngine.RunSilentInstall(InstallerEngine.ExtractSilentTargetDirectory(args));
            case InstallerLaunchAction.SilentUninstall:
                return InstallerEngine.RunSilentUninstall();
            case InstallerLaunchAction.InteractiveUninstall:
                return RunWindow(InstallerMode.Uninstall);
            default:
                return RunWindow(InstallerMode.Install);
        }
    }

    /// <summary>
    /// Kept apart from Main so the silent paths never load the WPF assemblies.
    /// </summary>
    private static int RunWindow(InstallerMode mode)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        return app.Run(new InstallerWindow(mode));
    }
}
