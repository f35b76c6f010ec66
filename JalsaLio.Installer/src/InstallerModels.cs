/*
 * Defines the values the engine hands to its callers: a progress report, the options of one
 * install, and the preflight snapshot the setup screen shows before installing.
 */
namespace JalsaLio.Installer;

/// <summary>
/// Fraction is the share of the whole operation, 0 to 1; Step is a short title and Detail the
/// line under it.
/// </summary>
public sealed record InstallerProgress(double Fraction, string Step, string Detail);

/// <summary>
/// The interactive default sets every flag; silent mode clears only LaunchAfterInstall, which the
/// window reads after a successful install.
/// </summary>
public sealed record InstallOptions(
    string TargetDirectory,
    bool CreateDesktopShortcut,
    bool CreateStartMenuShortcut,
    bool ConfigureFirewall,
    bool LaunchAfterInstall);

/// <summary>
/// Disk figures are in bytes and describe DriveRoot; zero means the drive could not be read.
/// </summary>
public sealed record PreflightSnapshot(
    string OsText,
    string Architecture,
    long RequiredBytes,
    long AvailableBytes,
    long TotalBytes,
    string DriveRoot,
    bool HasEnoughSpace,
    bool AppProcessRunning,
    InstallerEngine.ExistingInstall? ExistingInstall);
