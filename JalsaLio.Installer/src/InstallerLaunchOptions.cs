/*
 * Defines the setup's install/remove modes and launch actions.
 */
namespace JalsaLio.Installer;

public enum InstallerMode
{
    Install,
    Uninstall
}

public enum InstallerLaunchAction
{
    InteractiveInstall,
    InteractiveUninstall,
    SilentInstall,
    SilentUninstall
}
