/*
 * Installs, upgrades and removes the desktop app by driving Windows tools, the registry and the
 * file system from one engine that a UI or the command line calls. An install runs in a fixed
 * order: optional cleanup of older copies, a fresh target folder, extraction of the embedded zip,
 * shortcuts, a firewall rule, a copy of the running executable as the uninstaller, and finally an
 * installed-apps registry entry that is read back. Detection and removal share helpers that search
 * six registry roots, a list of known install folders and every user profile. Nearly every delete
 * swallows its errors, so a partial cleanup still lets the next step run. One instance records
 * folders it could not empty while running from inside them, and ScheduleDeferredDeleteIfNeeded
 * must be called on that same instance after uninstalling.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace JalsaLio.Installer;

public sealed class InstallerEngine
{
    /// <summary>
    /// The app name doubles as the folder name, the firewall rule name, the registry display name
    /// and the shortcut base name, so changing it affects detection of installs made with the old
    /// name.
    /// </summary>
    private const string AppName = "JalsaLio Desktop";
    private const string AppExe = "JalsaLio Desktop.exe";
    private const string UninstallExe = "Uninstall JalsaLio Desktop.exe";
    private const string DefaultCompanyName = "Dorladex Tech";
    private const string CompanyUrl = "https://dorladex.example";
    /// <summary>
    /// Uninstall key under which every install is registered; the legacy key below is only read and
    /// deleted, never written.
    /// </summary>
    private const string UninstallSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalsaLio Desktop";
    private const string LegacyUninstallSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\com.jalsalio.desktop";
    /// <summary>
    /// Event and flag values passed to SHChangeNotify after shortcuts or registry entries change,
    /// so the shell refreshes its view.
    /// </summary>
    private const uint ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0x00000000;
    /// <summary>
    /// Disk-space requirement used when the embedded payload cannot be read or sums to zero bytes.
    /// </summary>
    private const long FallbackRequiredBytes = 110_000_000L;
    /// <summary>
    /// Exact shortcut names removed from every desktop and Start Menu folder before the broader
    /// scan of all .lnk files in those folders.
    /// </summary>
    private static readonly string[] ShortcutFileNames =
    [
        "JalsaLio Desktop.lnk",
        "Uninstall JalsaLio Desktop.lnk",
        "JalsaLio.lnk",
        "Uninstall JalsaLio.lnk",
        "jalsalio-desktop.lnk",
        "Uninstall jalsalio-desktop.lnk"
    ];
    /// <summary>
    /// Start Menu subfolders that are emptied of app shortcuts and then removed only if nothing
    /// else is left in them.
    /// </summary>
    private static readonly string[] StartMenuFolderNames =
    [
        "JalsaLio Desktop",
        "JalsaLio",
        "jalsalio-desktop"
    ];
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);
    /// <summary>
    /// Folders the uninstaller could not delete because the running executable sits inside them;
    /// filled by RemoveInstalledFiles, compared case-insensitively, and acted on by
    /// ScheduleDeferredDeleteIfNeeded.
    /// </summary>
    private readonly HashSet<string> _deferredDeleteDirectories = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Default machine-wide target under Program Files, used when no directory is given and as the
    /// fallback in the preflight check.
    /// </summary>
    public static string InstallDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        AppName);

    public static string UserInstallDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        AppName);

    /// <summary>
    /// Version and publisher are computed once when the type is first used and then reused for the
    /// registry entry.
    /// </summary>
    public static string DisplayVersion { get; } = GetDisplayVersion();

    public static string PublisherName { get; } = GetPublisherName();

    public bool NeedsDeferredDelete => _deferredDeleteDirectories.Count > 0;

    /// <summary>
    /// Accepts a target only when its last segment is one of the three app folder names and it lies
    /// inside LocalAppData\Programs, Program Files or Program Files (x86). For example,
    /// LocalAppData\Programs\JalsaLio passes, while D:\Apps\JalsaLio Desktop fails the root check.
    /// Blank input, or a path that Path.GetFullPath rejects, returns false instead of throwing.
    /// </summary>
    public static bool IsSupportedTargetDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            return HasAppFolderName(fullPath) && IsUnderAllowedInstallRoot(fullPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the data the setup screen shows before installing. An unsupported target is silently
    /// replaced by the default Program Files folder, so the disk figures then describe that drive.
    /// </summary>
    public static PreflightSnapshot GetPreflightSnapshot(string targetDirectory, ExistingInstall? existingInstall = null)
    {
        var safeTarget = IsSupportedTargetDirectory(targetDirectory)
            ? Path.GetFullPath(targetDirectory)
            : InstallDirectory;
        var requiredBytes = EstimatePayloadRequiredBytes();
        var availableBytes = 0L;
        var totalBytes = 0L;
        // Falls back to C:\ if the target has no root, so DriveInfo always gets a value.
        var root = Path.GetPathRoot(safeTarget) ?? "C:\\";
        try
        {
            var drive = new DriveInfo(root);
            if (drive.IsReady)
            {
                availableBytes = drive.AvailableFreeSpace;
                totalBytes = drive.TotalSize;
            }
        }
        catch
        {
            // Keep fallback zero values so the UI can still render.
        }

        var processRunning = false;
        try
        {
            // Matches running processes by the executable name without .exe, which tells the UI
            // whether the app must be closed.
            processRunning = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppExe)).Length > 0;
        }
        catch
        {
            processRunning = false;
        }

        var os = Environment.OSVersion.Version;
        // Builds 22000 and higher are labelled Windows 11 and everything else Windows 10; the
        // build number is appended for reference.
        var winFriendly = os.Build >= 22000 ? "Windows 11" : "Windows 10";
        var osText = $"{winFriendly} ({os.Build})";
        var architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        // Needs the payload size plus a 25 MiB margin. With the 110,000,000-byte fallback that is
        // 136,214,400 bytes free. An available value of 0 (drive unreadable) counts as enough, so
        // an unknown drive never blocks the install.
        var driveHasSpace = availableBytes <= 0 || availableBytes >= requiredBytes + (25L * 1024 * 1024);
        return new PreflightSnapshot(
            OsText: osText,
            Architecture: architecture,
            RequiredBytes: requiredBytes,
            AvailableBytes: availableBytes,
            TotalBytes: totalBytes,
            DriveRoot: root.TrimEnd('\\'),
            HasEnoughSpace: driveHasSpace,
            AppProcessRunning: processRunning,
            ExistingInstall: existingInstall);
    }

    /// <summary>
    /// Sums the uncompressed lengths of all entries in the embedded payload.zip. Directory entries
    /// add 0. Any read failure, or a total of 0, returns the fallback constant instead.
    /// </summary>
    private static long EstimatePayloadRequiredBytes()
    {
        try
        {
            using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
            if (payload != null)
            {
                using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
                var total = archive.Entries.Sum(e => Math.Max(0, e.Length));
                if (total > 0)
                    return total;
            }
        }
        catch
        {
        }

        return FallbackRequiredBytes;
    }

    /// <summary>
    /// Convenience overload that installs to the default Program Files folder with every option
    /// flag set to true.
    /// </summary>
    public Task InstallAsync(IProgress<InstallerProgress> progress, CancellationToken cancellationToken, bool cleanupExistingInstall = true)
    {
        return InstallAsync(new InstallOptions(InstallDirectory, true, true, true, true), progress, cancellationToken, cleanupExistingInstall);
    }

    /// <summary>
    /// Validates the target before any work starts. Everything else runs on a thread-pool thread,
    /// and progress values are absolute fractions from 0.03 to 1.0 of the whole install.
    /// </summary>
    public async Task InstallAsync(
        InstallOptions options,
        IProgress<InstallerProgress> progress,
        CancellationToken cancellationToken,
        bool cleanupExistingInstall = true)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The target is normalised once so the checks, the deletion and the extraction below all
        // use the same full path.
        var targetDirectory = Path.GetFullPath(options.TargetDirectory);
        if (!IsSupportedTargetDirectory(targetDirectory))
        {
            throw new InvalidOperationException($"Install directory '{targetDirectory}' is outside supported JalsaLio installation roots.");
        }

        await Task.Run(() =>
        {
            progress.Report(new InstallerProgress(0.03, "Preparing setup", "Checking the current Windows installation."));
            cancellationToken.ThrowIfCancellationRequested();

            if (cleanupExistingInstall)
            {
                progress.Report(new InstallerProgress(0.06, "Removing previous version", "Stopping JalsaLio Desktop and cleaning older installer records."));
                // Cleanup reports are squeezed into the 0.06 to 0.26 band of the overall progress
                // bar.
                CleanupExistingInstall(progress, 0.06, 0.26);
                cancellationToken.ThrowIfCancellationRequested();
            }

            progress.Report(new InstallerProgress(0.28, "Creating install folder", targetDirectory));
            // Any existing content in a target that passes the folder-name and root checks is
            // deleted, so an upgrade always starts from an empty folder.
            DeleteDirectoryIfSafe(targetDirectory);
            Directory.CreateDirectory(targetDirectory);

            progress.Report(new InstallerProgress(0.34, "Extracting JalsaLio Desktop", "Copying app files into the install folder."));
            // Fills the 0.34 to 0.78 progress band; cancellation is checked per entry and per
            // buffer, and after this point it is no longer checked.
            ExtractPayload(targetDirectory, progress, cancellationToken);

            if (options.CreateDesktopShortcut || options.CreateStartMenuShortcut)
            {
                progress.Report(new InstallerProgress(0.82, "Creating shortcuts", "Adding configured Windows shortcuts."));
                CreateShortcuts(targetDirectory, options.CreateDesktopShortcut, options.CreateStartMenuShortcut);
            }
            else
            {
                progress.Report(new InstallerProgress(0.82, "Shortcuts skipped", "Shortcut creation bypassed by user preference."));
            }

            if (options.ConfigureFirewall)
            {
                progress.Report(new InstallerProgress(0.88, "Configuring Windows Firewall", "Allowing JalsaLio Desktop on local network profiles."));
                ConfigureFirewall(targetDirectory);
            }
            else
            {
                progress.Report(new InstallerProgress(0.88, "Firewall rule skipped", "Windows Firewall rule skipped by user preference."));
            }

            progress.Report(new InstallerProgress(0.94, "Registering uninstall entry", "Adding JalsaLio Desktop to Windows installed apps."));
            // The uninstaller copy must exist inside the target before the registry entry is
            // written, because the entry's uninstall strings point at that copy and its size is
            // counted in EstimatedSize.
            var uninstallPath = CopySelfAsUninstaller(targetDirectory);
            WriteUninstallRegistry(targetDirectory, uninstallPath);

            progress.Report(new InstallerProgress(1.0, "Ready", "JalsaLio Desktop was installed successfully."));
        }, cancellationToken);
    }

    /// <summary>
    /// Runs only the cleanup part of an install, mapped to the 0.06 to 0.96 band, so a UI can
    /// remove an older version as its own step.
    /// </summary>
    public async Task RemoveExistingInstallAsync(IProgress<InstallerProgress> progress, CancellationToken cancellationToken)
    {
        await Task.Run(() =>
        {
            progress.Report(new InstallerProgress(0.04, "Checking previous installation", "Looking for registered JalsaLio Desktop versions."));
            cancellationToken.ThrowIfCancellationRequested();

            CleanupExistingInstall(progress, 0.06, 0.96);
            cancellationToken.ThrowIfCancellationRequested();

            progress.Report(new InstallerProgress(1.0, "Previous version removed", "Setup can now install the new JalsaLio Desktop version."));
        }, cancellationToken);
    }

    /// <summary>
    /// Order matters: the app is killed first so its files can be deleted, and the registry entry
    /// is removed last, so an interrupted uninstall stays visible in installed apps. Cancellation
    /// is checked only once, after stopping the process.
    /// </summary>
    public async Task UninstallAsync(IProgress<InstallerProgress> progress, CancellationToken cancellationToken)
    {
        await Task.Run(() =>
        {
            progress.Report(new InstallerProgress(0.08, "Stopping JalsaLio Desktop", "Closing any running JalsaLio Desktop process."));
            StopAppProcess();
            cancellationToken.ThrowIfCancellationRequested();

            progress.Report(new InstallerProgress(0.24, "Removing Windows Firewall rule", "Cleaning local network firewall configuration."));
            DeleteFirewallRule();

            progress.Report(new InstallerProgress(0.42, "Removing shortcuts", "Deleting desktop and Start Menu shortcuts."));
            DeleteShortcuts();

            // Only used for the progress detail text; the actual deletion below searches all known
            // folders itself.
            var installDirectory = ResolveDetectedInstallDirectoryForProgress();
            progress.Report(new InstallerProgress(0.62, "Removing installed files", installDirectory));
            RemoveInstalledFiles();

            progress.Report(new InstallerProgress(0.76, "Resetting linked devices", "Removing saved linked-device records from JalsaLio Desktop."));
            DeleteDeviceTrustStore();

            progress.Report(new InstallerProgress(0.86, "Removing app registration", "Cleaning Windows installed-app entries."));
            DeleteUninstallRegistry();

            progress.Report(new InstallerProgress(1.0, "Removed", "JalsaLio Desktop was removed successfully."));
        }, cancellationToken);
    }

    /// <summary>
    /// Command-line install returning 0 on success or 1 on any exception, with the exception text
    /// appended to a log in the temp folder. A blank directory means the default Program Files
    /// folder, and cleanup of older installs always runs.
    /// </summary>
    public static int RunSilentInstall(string? targetDirectory = null)
    {
        try
        {
            // Same flags as the interactive default except the last one, which is false here.
            var options = new InstallOptions(
                string.IsNullOrWhiteSpace(targetDirectory) ? InstallDirectory : targetDirectory,
                true,
                true,
                true,
                false);
            var installer = new InstallerEngine();
            installer.InstallAsync(options, NoOpProgress.Instance, CancellationToken.None).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception ex)
        {
            WriteSilentFailureLog("SilentInstall", ex);
            return 1;
        }
    }

    /// <summary>
    /// Maps command-line switches to an action in a fixed precedence: silent uninstall, then the
    /// silent-install switches, then /S, then --uninstall, then interactive install. Matching is
    /// exact and case-insensitive, so --silent-uninstall wins even when --uninstall is also
    /// present.
    /// </summary>
    public static InstallerLaunchAction ResolveLaunchAction(string[] args, string currentExecutablePath)
    {
        // The registered uninstaller copy is named "Uninstall JalsaLio Desktop..." (possibly with a
        // timestamp or GUID suffix), so a bare /S means uninstall when the process runs under such
        // a name.
        var launchedAsUninstaller = Path.GetFileName(currentExecutablePath ?? "")
            .StartsWith("Uninstall JalsaLio Desktop", StringComparison.OrdinalIgnoreCase);

        if (HasAnyArg(args, "--silent-uninstall"))
        {
            return InstallerLaunchAction.SilentUninstall;
        }

        if (HasAnyArg(args, "--silent-install", "/silent", "-silent", "--silent", "/quiet", "-quiet", "--quiet", "/q", "-q", "/verysilent", "-verysilent", "--verysilent"))
        {
            return InstallerLaunchAction.SilentInstall;
        }

        if (HasAnyArg(args, "/S", "-S"))
        {
            return launchedAsUninstaller ? InstallerLaunchAction.SilentUninstall : InstallerLaunchAction.SilentInstall;
        }

        if (HasAnyArg(args, "--uninstall"))
        {
            return InstallerLaunchAction.InteractiveUninstall;
        }

        return InstallerLaunchAction.InteractiveInstall;
    }

    /// <summary>
    /// Returns the value of the first /D= or --dir= argument, with surrounding spaces and quotes
    /// removed. For example, /D="C:\Program Files\JalsaLio" yields C:\Program Files\JalsaLio. If the
    /// first such argument is empty, it returns null without looking at later ones. The value is
    /// not validated here; InstallAsync does that.
    /// </summary>
    public static string? ExtractSilentTargetDirectory(string[] args)
    {
        if (args == null || args.Length == 0)
            return null;

        foreach (var arg in args)
        {
            if (string.IsNullOrWhiteSpace(arg))
                continue;

            if (arg.StartsWith("/D=", StringComparison.OrdinalIgnoreCase))
            {
                var value = arg[3..].Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
                return null;
            }

            if (arg.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase))
            {
                var value = arg[6..].Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
                return null;
            }
        }

        return null;
    }

    private static bool HasAnyArg(string[] args, params string[] candidates)
    {
        if (args == null || args.Length == 0) return false;
        foreach (var arg in args)
        {
            foreach (var candidate in candidates)
            {
                if (arg.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uninstalls without UI, then starts the delayed delete for a folder that still holds the
    /// running executable. Returns 0 on success or 1 after logging the exception.
    /// </summary>
    public static int RunSilentUninstall()
    {
        try
        {
            var installer = new InstallerEngine();
            installer.UninstallAsync(NoOpProgress.Instance, CancellationToken.None).GetAwaiter().GetResult();
            // Must run on the same instance as UninstallAsync, because only that instance holds
            // the recorded folders.
            installer.ScheduleDeferredDeleteIfNeeded();
            return 0;
        }
        catch (Exception ex)
        {
            WriteSilentFailureLog("SilentUninstall", ex);
            return 1;
        }
    }

    /// <summary>
    /// Starts the installed executable through the shell, with its own folder as working directory;
    /// does nothing when the executable is missing.
    /// </summary>
    public static void LaunchInstalledApp(string? targetDirectory = null)
    {
        var installDirectory = string.IsNullOrWhiteSpace(targetDirectory) ? InstallDirectory : targetDirectory;
        var exePath = Path.Combine(installDirectory, AppExe);
        if (!File.Exists(exePath))
        {
            return;
        }

        Process.Start(new ProcessStartInfo(exePath)
        {
            WorkingDirectory = installDirectory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// For each recorded folder, starts a hidden cmd.exe loop that tries rmdir up to 30 times,
    /// pausing one second between tries, and exits as soon as the folder is gone. It is not
    /// awaited, so it keeps running after this process exits and releases its own executable.
    /// </summary>
    public void ScheduleDeferredDeleteIfNeeded()
    {
        if (!NeedsDeferredDelete)
            return;

        foreach (var path in _deferredDeleteDirectories)
        {
            var command = $"/c for /l %i in (1,1,30) do @if exist \"{path}\" (rmdir /s /q \"{path}\" 2>nul & (if not exist \"{path}\" exit /b 0) & timeout /t 1 /nobreak >nul)";
            RunProcess("cmd.exe", command, wait: false, timeoutMilliseconds: 120000);
        }
    }

    /// <summary>
    /// Removes every trace of earlier installs: process, firewall rule, shortcuts, saved device
    /// links, folders and registry entries. The local Report maps each step's fraction into the
    /// caller's band; for example, 0.45 in the 0.06 to 0.26 band gives 0.06 + 0.45 × 0.20 = 0.15.
    /// </summary>
    private static void CleanupExistingInstall(IProgress<InstallerProgress> progress, double minPercent = 0.06, double maxPercent = 0.96)
    {
        void Report(double fraction, string step, string detail)
        {
            var ratio = Math.Clamp(fraction, 0, 1);
            var mappedPercent = minPercent + (ratio * (maxPercent - minPercent));
            progress.Report(new InstallerProgress(mappedPercent, step, detail));
        }

        Report(0.05, "Stopping JalsaLio Desktop", "Closing any running JalsaLio Desktop process.");
        StopAppProcess();

        // Detection only supplies extra folders to delete and a detail message; the cleanup still
        // runs when nothing is found.
        var existing = FindExistingInstall();
        if (existing != null)
        {
            Report(0.14, "Previous installation found", existing.DisplayPath);
        }

        Report(0.28, "Removing Windows Firewall rule", "Cleaning local network firewall configuration.");
        DeleteFirewallRule();

        Report(0.45, "Removing shortcuts", "Deleting desktop and Start Menu shortcuts.");
        DeleteShortcuts();

        Report(0.62, "Resetting linked devices", "Removing saved linked-device records from JalsaLio Desktop.");
        DeleteDeviceTrustStore();

        Report(0.72, "Removing previous files", "Deleting the old JalsaLio Desktop application folder.");
        // Registered folders come first, then every known folder. Each one goes through the
        // folder-name and root checks, so an arbitrary InstallLocation from the registry is not
        // deleted unless it passes them.
        foreach (var directory in GetCleanupInstallDirectories(existing))
        {
            DeleteDirectoryIfSafe(directory);
        }

        Report(0.95, "Removing app registration", "Cleaning Windows installed-app entries.");
        DeleteUninstallRegistry();
    }

    /// <summary>
    /// Detects an install in three passes, returning the first hit: the current and legacy
    /// uninstall keys in each registry root, then a scan of all uninstall entries by display name,
    /// then the known install folders on disk. Registry entries count only when the app executable
    /// still exists where they point, so stale entries are skipped.
    /// </summary>
    public static ExistingInstall? FindExistingInstall()
    {
        foreach (var (hive, view) in GetRegistrySearchRoots())
        {
            using var root = TryOpenBaseKey(hive, view);
            if (root == null)
                continue;

            // The current key is read first; the legacy key is consulted only when the current one
            // is absent or has no location or uninstall strings.
            var registered = ReadInstallFromRegistry(root, UninstallSubKey, $"{hive} {view}")
                ?? ReadInstallFromRegistry(root, LegacyUninstallSubKey, $"{hive} {view}");
            if (HasLiveInstallArtifacts(registered))
            {
                return registered;
            }
        }

        foreach (var (hive, view) in GetRegistrySearchRoots())
        {
            using var root = TryOpenBaseKey(hive, view);
            if (root == null) continue;

            var displayScan = FindInstallByDisplayName(root, $"{hive} {view}");
            if (displayScan != null) return displayScan;
        }

        // Found this way, the install has no uninstall strings and reports "install folder" as its
        // source.
        return FindInstallByKnownFolder();
    }

    /// <summary>
    /// Prefers the running executable's folder when its last segment is one of the app folder
    /// names, which is the case when the registered uninstaller runs from inside the install
    /// folder.
    /// </summary>
    private static string ResolveDetectedInstallDirectoryForProgress()
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            var processDir = Path.GetDirectoryName(processPath);
            if (!string.IsNullOrWhiteSpace(processDir) && HasAppFolderName(processDir))
            {
                return processDir;
            }
        }

        var detected = FindExistingInstall();
        if (detected != null && !string.IsNullOrWhiteSpace(detected.InstallLocation))
        {
            return detected.InstallLocation;
        }

        return InstallDirectory;
    }

    /// <summary>
    /// Walks every uninstall subkey in the given root and returns the first entry whose display
    /// name matches the app and whose files still exist.
    /// </summary>
    private static ExistingInstall? FindInstallByDisplayName(RegistryKey root, string source)
    {
        using var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
        if (uninstall == null) return null;

        foreach (var child in uninstall.GetSubKeyNames())
        {
            using var key = uninstall.OpenSubKey(child);
            var displayName = key?.GetValue("DisplayName") as string ?? "";
            if (!IsJalsaLioDisplayName(displayName)) continue;

            var install = ExistingInstall.FromRegistryKey(key, source);
            if (HasLiveInstallArtifacts(install))
            {
                return install;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when the key is missing or has none of the location and uninstall values.
    /// </summary>
    private static ExistingInstall? ReadInstallFromRegistry(RegistryKey root, string subKey, string source)
    {
        using var key = root.OpenSubKey(subKey);
        return ExistingInstall.FromRegistryKey(key, source);
    }

    private static ExistingInstall? FindInstallByKnownFolder()
    {
        // Candidates are checked in order and duplicates are skipped, so the default Program Files
        // folder wins when several copies exist.
        foreach (var directory in GetKnownInstallDirectories().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (DirectoryHasInstalledApp(directory))
                return new ExistingInstall(directory, "", "", AppName, "install folder");
        }

        return null;
    }

    /// <summary>
    /// Lists the default target and the three app folder names under LocalAppData\Programs, Program
    /// Files and Program Files (x86). The default folder appears twice (first and under Program
    /// Files); callers that care remove duplicates.
    /// </summary>
    private static IEnumerable<string> GetKnownInstallDirectories()
    {
        var localPrograms = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        yield return InstallDirectory;
        yield return Path.Combine(localPrograms, AppName);
        yield return Path.Combine(localPrograms, "JalsaLio");
        yield return Path.Combine(localPrograms, "jalsalio-desktop");

        if (!string.IsNullOrWhiteSpace(programFiles))
        {
            yield return Path.Combine(programFiles, AppName);
            yield return Path.Combine(programFiles, "JalsaLio");
            yield return Path.Combine(programFiles, "jalsalio-desktop");
        }

        if (!string.IsNullOrWhiteSpace(programFilesX86))
        {
            yield return Path.Combine(programFilesX86, AppName);
            yield return Path.Combine(programFilesX86, "JalsaLio");
            yield return Path.Combine(programFilesX86, "jalsalio-desktop");
        }
    }

    /// <summary>
    /// Matches the exact app name, names that start with the app name followed by a space (a
    /// suffixed variant), or either of the two short names; comparisons ignore case.
    /// </summary>
    private static bool IsJalsaLioDisplayName(string displayName)
    {
        return displayName.Equals(AppName, StringComparison.OrdinalIgnoreCase) ||
               displayName.StartsWith("JalsaLio Desktop ", StringComparison.OrdinalIgnoreCase) ||
               displayName.Equals("JalsaLio", StringComparison.OrdinalIgnoreCase) ||
               displayName.Equals("jalsalio-desktop", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An install counts as live if the app executable exists in any of its folders, or if either
    /// uninstall command points at an existing file that is the app executable or sits beside it. A
    /// registry entry whose files were deleted by hand therefore fails.
    /// </summary>
    private static bool HasLiveInstallArtifacts(ExistingInstall? install)
    {
        if (install == null) return false;

        foreach (var directory in GetInstallDirectoriesFromExisting(install).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (DirectoryHasInstalledApp(directory))
            {
                return true;
            }
        }

        foreach (var command in new[] { install.QuietUninstallString, install.UninstallString })
        {
            var executablePath = TryExtractExecutablePath(command);
            if (FileLooksLikeLiveInstall(executablePath))
            {
                return true;
            }
        }

        return false;
    }

    private static bool DirectoryHasInstalledApp(string installDirectory)
    {
        return !string.IsNullOrWhiteSpace(installDirectory) &&
               File.Exists(Path.Combine(installDirectory, AppExe));
    }

    /// <summary>
    /// A registered uninstaller path passes either by being the app executable itself or by living
    /// in a folder that contains it.
    /// </summary>
    private static bool FileLooksLikeLiveInstall(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return false;
        if (!File.Exists(executablePath)) return false;
        if (Path.GetFileName(executablePath).Equals(AppExe, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var installDirectory = Path.GetDirectoryName(executablePath);
        return !string.IsNullOrWhiteSpace(installDirectory) && DirectoryHasInstalledApp(installDirectory);
    }

    /// <summary>
    /// Searches the current user and local machine hives in the default view, plus the explicit
    /// 64-bit and 32-bit views on a 64-bit OS. The default view duplicates one explicit view, so
    /// some keys are visited twice. Lookups stop at the first hit and deletes ignore missing keys,
    /// so the repeat has no effect.
    /// </summary>
    private static IEnumerable<(RegistryHive Hive, RegistryView View)> GetRegistrySearchRoots()
    {
        yield return (RegistryHive.CurrentUser, RegistryView.Default);
        yield return (RegistryHive.LocalMachine, RegistryView.Default);

        if (Environment.Is64BitOperatingSystem)
        {
            yield return (RegistryHive.CurrentUser, RegistryView.Registry64);
            yield return (RegistryHive.LocalMachine, RegistryView.Registry64);
            yield return (RegistryHive.CurrentUser, RegistryView.Registry32);
            yield return (RegistryHive.LocalMachine, RegistryView.Registry32);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when a hive or view cannot be opened, so callers simply
    /// skip that root.
    /// </summary>
    private static RegistryKey? TryOpenBaseKey(RegistryHive hive, RegistryView view)
    {
        try
        {
            return RegistryKey.OpenBaseKey(hive, view);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the informational version with any '+' build suffix removed. Otherwise it uses the
    /// first three parts of the assembly version, or 0.0.0 when neither is set.
    /// </summary>
    private static string GetDisplayVersion()
    {
        var informational = typeof(InstallerEngine).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            return informational.Split('+', 2)[0];
        }

        return typeof(InstallerEngine).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// Uses the assembly's company attribute, trimmed, or the built-in default name when the
    /// attribute is missing or blank.
    /// </summary>
    private static string GetPublisherName()
    {
        var company = typeof(InstallerEngine).Assembly
            .GetCustomAttribute<AssemblyCompanyAttribute>()?
            .Company;

        return string.IsNullOrWhiteSpace(company)
            ? DefaultCompanyName
            : company.Trim();
    }

    /// <summary>
    /// Appends one timestamped line with the full exception to a fixed file in the temp folder;
    /// failures to write are ignored.
    /// </summary>
    private static void WriteSilentFailureLog(string operation, Exception ex)
    {
        try
        {
            var logPath = Path.Combine(Path.GetTempPath(), "JalsaLio-Desktop-Setup-silent.log");
            File.AppendAllText(logPath, $"[{DateTimeOffset.Now:O}] {operation} failed: {ex}{Environment.NewLine}");
        }
        catch
        {
            // Silent mode has no UI. The exit code remains the primary signal.
        }
    }

    /// <summary>
    /// Streams each file in the embedded zip to disk through an 80 KB buffer and reports progress
    /// as 0.34 plus the processed share of 0.44. For example, 500,000 of 1,000,000 bytes gives
    /// 0.56. Intermediate reports are sent only after at least 0.015 of progress, roughly every 3.4
    /// percent of the bytes.
    /// </summary>
    private static void ExtractPayload(string targetDirectory, IProgress<InstallerProgress> progress, CancellationToken cancellationToken)
    {
        using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
            ?? throw new InvalidOperationException("Installer payload is missing. Rebuild the modern installer.");

        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        // Entries with an empty Name are directory entries and are skipped; their folders are
        // created from file paths instead.
        var entries = archive.Entries.Where(static entry => !string.IsNullOrWhiteSpace(entry.Name)).ToArray();
        // Each file counts as at least one byte, so empty files still move the bar and the total
        // can never be zero.
        var totalBytes = Math.Max(entries.Sum(entry => Math.Max(1, entry.Length)), 1);
        long extractedBytes = 0;
        double lastReportedPercent = 0.34;
        var buffer = new byte[81920];
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Throws for any entry whose resolved path would land outside the target folder, such
            // as one containing .. segments, before anything is written for it.
            var destination = SafeCombine(targetDirectory, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            var entryLength = Math.Max(1, entry.Length);
            var entryBytes = 0L;
            using (var input = entry.Open())
            using (var output = File.Create(destination))
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    entryBytes += read;
                    // Capped at the entry's declared length, so a stream that yields more bytes
                    // than declared cannot push progress past this entry's share.
                    var processedBytes = extractedBytes + Math.Min(entryBytes, entryLength);
                    var percent = 0.34 + ((double)processedBytes / totalBytes * 0.44);
                    if (percent - lastReportedPercent >= 0.015)
                    {
                        lastReportedPercent = percent;
                        progress.Report(new InstallerProgress(percent, "Extracting JalsaLio Desktop", entry.FullName));
                    }
                }
            }

            // Advances by the declared length rather than the bytes actually read, keeping the
            // running total in step with totalBytes.
            extractedBytes += entryLength;
            var finishedPercent = 0.34 + ((double)Math.Min(extractedBytes, totalBytes) / totalBytes * 0.44);
            lastReportedPercent = Math.Max(lastReportedPercent, finishedPercent);
            progress.Report(new InstallerProgress(finishedPercent, "Extracting JalsaLio Desktop", entry.FullName));
        }
    }

    /// <summary>
    /// Appends a separator to the root before the prefix test, so a sibling folder whose name
    /// merely starts with the root name is rejected as well.
    /// </summary>
    private static string SafeCombine(string root, string relativePath)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Installer payload contains an invalid path.");
        return fullPath;
    }

    private static void StopAppProcess()
    {
        // Forcibly ends every process with the app executable's name; the result is ignored, so it
        // is a no-op when nothing is running.
        RunProcess("taskkill.exe", "/IM \"JalsaLio Desktop.exe\" /F", timeoutMilliseconds: 30000);
    }

    /// <summary>
    /// Removes any existing rule first so repeated installs do not stack duplicate rules under the
    /// same name, then allows inbound traffic for the installed executable on all profiles.
    /// </summary>
    private static void ConfigureFirewall(string targetDirectory)
    {
        var exePath = Path.Combine(targetDirectory, AppExe);
        DeleteFirewallRule();
        RunProcess("netsh.exe", $"advfirewall firewall add rule name=\"{AppName}\" dir=in action=allow program=\"{exePath}\" enable=yes profile=any", timeoutMilliseconds: 60000);
    }

    /// <summary>
    /// netsh deletes every rule with the given name; both rule names are tried, and failures such
    /// as a missing rule are ignored.
    /// </summary>
    private static void DeleteFirewallRule()
    {
        RunProcess("netsh.exe", "advfirewall firewall delete rule name=\"JalsaLio Desktop\"", timeoutMilliseconds: 60000);
        RunProcess("netsh.exe", "advfirewall firewall delete rule name=\"JalsaLio Desktop.exe\"", timeoutMilliseconds: 60000);
    }

    /// <summary>
    /// A target under Program Files is treated as a machine install and gets shortcuts in the
    /// all-users Desktop and Start Menu, falling back to the current user's. Any other target gets
    /// the reverse order. The Start Menu shortcut is placed directly in Programs, not in a
    /// subfolder.
    /// </summary>
    private static void CreateShortcuts(
        string targetDirectory,
        bool createDesktop,
        bool createStartMenu)
    {
        var exePath = Path.Combine(targetDirectory, AppExe);
        var machineInstall = IsMachineInstallDirectory(targetDirectory);
        if (createDesktop)
        {
            var desktop = ResolveShortcutDirectory(
                machineInstall ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory,
                machineInstall ? Environment.SpecialFolder.DesktopDirectory : Environment.SpecialFolder.CommonDesktopDirectory);
            if (!string.IsNullOrWhiteSpace(desktop))
                TryCreateShortcut(Path.Combine(desktop, $"{AppName}.lnk"), exePath);
        }

        if (createStartMenu)
        {
            var startMenu = ResolveShortcutDirectory(
                machineInstall ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs,
                machineInstall ? Environment.SpecialFolder.Programs : Environment.SpecialFolder.CommonPrograms);
            if (!string.IsNullOrWhiteSpace(startMenu))
                TryCreateShortcut(Path.Combine(startMenu, $"{AppName}.lnk"), exePath);
        }
    }

    private static bool IsMachineInstallDirectory(string targetDirectory)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        return (!string.IsNullOrWhiteSpace(programFiles) && IsSameOrChildPath(targetDirectory, programFiles))
            || (!string.IsNullOrWhiteSpace(programFilesX86) && IsSameOrChildPath(targetDirectory, programFilesX86));
    }

    /// <summary>
    /// Returns the first of the two special folders that resolves to a non-empty path, or null if
    /// neither does.
    /// </summary>
    private static string? ResolveShortcutDirectory(Environment.SpecialFolder primary, Environment.SpecialFolder fallback)
    {
        foreach (var folder in new[] { primary, fallback })
        {
            try
            {
                var path = Environment.GetFolderPath(folder);
                if (!string.IsNullOrWhiteSpace(path))
                    return path;
            }
            catch
            {
                // A common/per-user folder can be unavailable on some Windows SKUs.
            }
        }

        return null;
    }

    /// <summary>
    /// Creates the parent folder if needed. Any failure, including a missing shell COM object, is
    /// swallowed so a shortcut problem never stops the install.
    /// </summary>
    private static void TryCreateShortcut(string shortcutPath, string targetPath, string arguments = "")
    {
        try
        {
            var folder = Path.GetDirectoryName(shortcutPath);
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            Directory.CreateDirectory(folder);
            CreateShortcut(shortcutPath, targetPath, arguments);
        }
        catch
        {
            // Desktop and Start Menu shortcuts are useful, but failing to create one should not break the install.
        }
    }

    /// <summary>
    /// Sweeps the current user's, the all-users and every profile's Desktop and Start Menu Programs
    /// folders. It then removes the known Start Menu subfolders only if they are empty, and finally
    /// tells the shell to refresh.
    /// </summary>
    private static void DeleteShortcuts()
    {
        foreach (var desktop in GetDesktopShortcutDirectories())
        {
            DeleteJalsaLioShortcutsInDirectory(desktop);
        }

        foreach (var root in GetStartMenuRoots())
        {
            DeleteJalsaLioShortcutsInDirectory(root);
            foreach (var folderName in StartMenuFolderNames)
            {
                var folder = Path.Combine(root, folderName);
                DeleteJalsaLioShortcutsInDirectory(folder);
                TryDeleteDirectory(folder, recursive: false);
            }
        }

        NotifyShellShortcutsChanged();
    }

    private static IEnumerable<string> GetDesktopShortcutDirectories()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

        foreach (var userProfile in GetUserProfileDirectories())
        {
            yield return Path.Combine(userProfile, "Desktop");
        }
    }

    private static IEnumerable<string> GetStartMenuRoots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);

        foreach (var userProfile in GetUserProfileDirectories())
        {
            yield return Path.Combine(userProfile, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs");
        }
    }

    /// <summary>
    /// Lists every folder under &lt;system drive&gt;\Users, with the drive taken from the current
    /// user's profile root; returns nothing if that folder is missing or cannot be listed.
    /// </summary>
    private static IEnumerable<string> GetUserProfileDirectories()
    {
        var systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        var usersRoot = systemDrive is null ? "" : Path.Combine(systemDrive, "Users");
        if (string.IsNullOrWhiteSpace(usersRoot) || !Directory.Exists(usersRoot))
        {
            yield break;
        }

        string[] directories;
        try
        {
            directories = Directory.GetDirectories(usersRoot);
        }
        catch
        {
            yield break;
        }

        foreach (var directory in directories)
        {
            yield return directory;
        }
    }

    /// <summary>
    /// First deletes the exact known shortcut names, then scans the remaining top-level .lnk files
    /// and deletes those identified as app shortcuts by name or target.
    /// </summary>
    private static void DeleteJalsaLioShortcutsInDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }

        foreach (var shortcutName in ShortcutFileNames)
        {
            TryDeleteFile(Path.Combine(directory, shortcutName));
        }

        string[] shortcutFiles;
        try
        {
            shortcutFiles = Directory.GetFiles(directory, "*.lnk", SearchOption.TopDirectoryOnly);
        }
        catch
        {
            return;
        }

        foreach (var shortcutPath in shortcutFiles)
        {
            if (IsJalsaLioShortcut(shortcutPath))
            {
                TryDeleteFile(shortcutPath);
            }
        }
    }

    /// <summary>
    /// A shortcut matches when its file name contains the app's short name in any case, or when its
    /// target is the app executable or lies under the default install folder. Unreadable targets
    /// mean no match.
    /// </summary>
    private static bool IsJalsaLioShortcut(string shortcutPath)
    {
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(shortcutPath);
        if (fileNameWithoutExtension.Contains("JalsaLio", StringComparison.OrdinalIgnoreCase) ||
            fileNameWithoutExtension.Contains("jalsalio", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var target = TryGetShortcutTargetPath(shortcutPath);
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        try
        {
            return Path.GetFileName(target).Equals(AppExe, StringComparison.OrdinalIgnoreCase) ||
                   IsSameOrChildPath(target, InstallDirectory);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a shortcut's target through the WScript.Shell COM object with late binding; any COM or
    /// file error returns null.
    /// </summary>
    private static string? TryGetShortcutTargetPath(string shortcutPath)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                return null;
            }

            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            return shortcut.TargetPath as string;
        }
        catch
        {
            return null;
        }
    }

    private static void NotifyShellShortcutsChanged()
    {
        try
        {
            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            // Shortcut deletion is still correct; shell refresh is only a visual cleanup aid.
        }
    }

    /// <summary>
    /// Sets target, arguments, working folder (the target's own folder) and icon (taken from the
    /// target executable), then saves the .lnk file. It returns silently when WScript.Shell is not
    /// registered.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string arguments = "")
    {
        var shell = Type.GetTypeFromProgID("WScript.Shell");
        if (shell == null) return;

        dynamic shellObject = Activator.CreateInstance(shell)!;
        dynamic shortcut = shellObject.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.Arguments = arguments;
        shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
        shortcut.IconLocation = targetPath;
        shortcut.Save();
    }

    /// <summary>
    /// Copies the running setup executable into the target folder to act as the uninstaller and
    /// returns the path used. If setup is already running from the preferred path, that path is
    /// returned without copying, since a file cannot be copied over itself.
    /// </summary>
    private static string CopySelfAsUninstaller(string targetDirectory)
    {
        var selfPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(selfPath) || !File.Exists(selfPath))
        {
            throw new InvalidOperationException("Could not locate the installer executable.");
        }

        var preferredUninstallerPath = Path.Combine(targetDirectory, UninstallExe);
        if (selfPath.Equals(preferredUninstallerPath, StringComparison.OrdinalIgnoreCase))
        {
            return preferredUninstallerPath;
        }

        Exception? lastError = null;
        foreach (var candidatePath in GetUninstallerCopyCandidates(targetDirectory, preferredUninstallerPath))
        {
            if (selfPath.Equals(candidatePath, StringComparison.OrdinalIgnoreCase))
            {
                return candidatePath;
            }

            try
            {
                Directory.CreateDirectory(targetDirectory);
                // Clears read-only and other attributes on an existing copy so the overwrite is
                // not refused.
                if (File.Exists(candidatePath))
                {
                    File.SetAttributes(candidatePath, FileAttributes.Normal);
                }

                File.Copy(selfPath, candidatePath, overwrite: true);
                File.SetAttributes(candidatePath, FileAttributes.Normal);
                return candidatePath;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
            }
        }

        throw new InvalidOperationException(
            "Could not write the JalsaLio Desktop uninstaller. Close any running JalsaLio setup or uninstall windows, then run setup again.",
            lastError);
    }

    /// <summary>
    /// Tries the fixed name first, then a name with a UTC timestamp suffix, then one with a GUID. A
    /// locked uninstaller from an earlier run therefore does not block the install.
    /// ResolveLaunchAction still recognises all three by their shared prefix.
    /// </summary>
    private static IEnumerable<string> GetUninstallerCopyCandidates(string targetDirectory, string preferredPath)
    {
        yield return preferredPath;
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        yield return Path.Combine(targetDirectory, $"Uninstall JalsaLio Desktop {timestamp}.exe");
        yield return Path.Combine(targetDirectory, $"Uninstall JalsaLio Desktop {Guid.NewGuid():N}.exe");
    }

    /// <summary>
    /// Size is measured before the registry is touched, so it includes the extracted files and the
    /// uninstaller copy. All existing entries in every root are then removed, and the new entry is
    /// written to one root only and read back.
    /// </summary>
    private static void WriteUninstallRegistry(string targetDirectory, string uninstallPath)
    {
        var estimatedSize = CalculateInstallSizeKb(targetDirectory);
        DeleteUninstallRegistry();
        var root = GetPrimaryUninstallRegistryRoot();
        WriteUninstallRegistryView(root.Hive, root.View, targetDirectory, uninstallPath, estimatedSize);
        VerifyUninstallRegistry(uninstallPath);
        NotifyShellShortcutsChanged();
    }

    /// <summary>
    /// Always the local machine hive, in the 64-bit view on a 64-bit OS, so even a per-user target
    /// folder is registered machine-wide; writing there needs administrator rights.
    /// </summary>
    private static (RegistryHive Hive, RegistryView View) GetPrimaryUninstallRegistryRoot()
    {
        return (RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
    }

    /// <summary>
    /// The UninstallString values open the interactive uninstall and QuietUninstallString values
    /// the silent uninstall, matching the switches ResolveLaunchAction recognises. EstimatedSize is
    /// in kilobytes, and NoModify and NoRepair hide those buttons in installed apps.
    /// </summary>
    private static void WriteUninstallRegistryView(
        RegistryHive hive,
        RegistryView view,
        string targetDirectory,
        string uninstallPath,
        int estimatedSizeKb)
    {
        var iconPath = Path.Combine(targetDirectory, AppExe);
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = baseKey.CreateSubKey(UninstallSubKey, true)
            ?? throw new InvalidOperationException("Could not write uninstall registry entry.");

        key.SetValue("DisplayName", AppName);
        key.SetValue("Publisher", PublisherName);
        key.SetValue("DisplayVersion", DisplayVersion);
        key.SetValue("DisplayIcon", $"{iconPath},0");
        key.SetValue("InstallLocation", targetDirectory);
        key.SetValue("UninstallString", $"\"{uninstallPath}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{uninstallPath}\" --silent-uninstall");
        key.SetValue("Comments", $"JalsaLio Desktop receiver for mobile captures. Publisher: {PublisherName}.");
        key.SetValue("URLInfoAbout", CompanyUrl);
        key.SetValue("URLUpdateInfo", CompanyUrl);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("WindowsInstaller", 0, RegistryValueKind.DWord);
        key.SetValue("SystemComponent", 0, RegistryValueKind.DWord);
        key.SetValue("EstimatedSize", estimatedSizeKb, RegistryValueKind.DWord);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
    }

    /// <summary>
    /// Fails the whole install with an exception when the written entry is missing, has a different
    /// display name, or does not reference the uninstaller path.
    /// </summary>
    private static void VerifyUninstallRegistry(string uninstallPath)
    {
        var root = GetPrimaryUninstallRegistryRoot();
        using var baseKey = RegistryKey.OpenBaseKey(root.Hive, root.View);
        using var key = baseKey.OpenSubKey(UninstallSubKey);
        var displayName = key?.GetValue("DisplayName") as string ?? "";
        var uninstallString = key?.GetValue("UninstallString") as string ?? "";
        if (!displayName.Equals(AppName, StringComparison.Ordinal) ||
            !uninstallString.Contains(uninstallPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Setup installed JalsaLio Desktop, but Windows installed-app registration could not be verified.");
        }
    }

    /// <summary>
    /// Rounds the total up to whole kilobytes with a minimum of 1. For example, 1,500 bytes gives
    /// (1500 + 1023) / 1024 = 2, and an empty folder gives 1. The result is capped at int.MaxValue,
    /// and any enumeration error also yields 1.
    /// </summary>
    private static int CalculateInstallSizeKb(string targetDirectory)
    {
        try
        {
            var totalBytes = Directory.EnumerateFiles(targetDirectory, "*", SearchOption.AllDirectories)
                .Select(path => new FileInfo(path).Length)
                .Sum();
            var kb = Math.Max(1L, (totalBytes + 1023) / 1024);
            return kb > int.MaxValue ? int.MaxValue : (int)kb;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Deletes the current and legacy keys plus any uninstall entry whose display name matches the
    /// app, in every search root.
    /// </summary>
    private static void DeleteUninstallRegistry()
    {
        foreach (var (hive, view) in GetRegistrySearchRoots())
        {
            using var root = TryOpenBaseKey(hive, view);
            if (root == null) continue;
            TryDeleteRegistryKey(root, UninstallSubKey);
            TryDeleteRegistryKey(root, LegacyUninstallSubKey);
            DeleteRegistryEntriesByDisplayName(root);
        }
    }

    /// <summary>
    /// Deletes every known install folder plus the running executable's folder, but only folders
    /// whose last segment is an app folder name and that lie under an allowed root. A folder
    /// containing the running executable is emptied except for that file and recorded for deferred
    /// deletion, because a running executable cannot delete itself.
    /// </summary>
    private void RemoveInstalledFiles()
    {
        var processPath = Environment.ProcessPath;
        var processDirectory = string.IsNullOrWhiteSpace(processPath)
            ? null
            : Path.GetDirectoryName(processPath);

        var directories = GetKnownInstallDirectories().ToList();
        if (!string.IsNullOrWhiteSpace(processDirectory))
        {
            directories.Add(processDirectory);
        }

        foreach (var directory in directories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!IsSupportedTargetDirectory(directory))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(processPath) && IsSameOrChildPath(processPath, directory))
            {
                DeleteDirectoryContentsExcept(directory, processPath);
                _deferredDeleteDirectories.Add(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar));
            }
            else
            {
                DeleteDirectoryIfSafe(directory);
            }
        }
    }

    /// <summary>
    /// Deletes a folder recursively only when it exists, its last segment is an app folder name,
    /// and it lies under one of the allowed roots; otherwise it does nothing.
    /// </summary>
    private static void DeleteDirectoryIfSafe(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }

        if (!HasAppFolderName(path))
        {
            return;
        }

        if (!IsUnderAllowedInstallRoot(Path.GetFullPath(path)))
        {
            return;
        }

        TryDeleteDirectory(path, recursive: true);
    }

    /// <summary>
    /// Compares only the last path segment, so any folder with one of the three names passes this
    /// check wherever it is located.
    /// </summary>
    private static bool HasAppFolderName(string path)
    {
        var folderName = Path.GetFileName(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar));
        return folderName.Equals(AppName, StringComparison.OrdinalIgnoreCase) ||
               folderName.Equals("JalsaLio", StringComparison.OrdinalIgnoreCase) ||
               folderName.Equals("jalsalio-desktop", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUnderAllowedInstallRoot(string fullPath)
    {
        var localProgramsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        var programFilesRoot = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86Root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var allowedRoots = new[] { localProgramsRoot, programFilesRoot, programFilesX86Root };

        foreach (var allowedRoot in allowedRoots)
        {
            if (string.IsNullOrWhiteSpace(allowedRoot))
                continue;

            if (IsSameOrChildPath(fullPath, allowedRoot))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Removes the saved device-link files in both formats, the capture metadata folder and the app
    /// log, then each parent folder only if it is now empty.
    /// </summary>
    private static void DeleteDeviceTrustStore()
    {
        TryDeleteFile(DeviceTrustStorePath);
        TryDeleteFile(LegacyDeviceTrustStorePath);
        TryDeleteDirectory(CaptureMetadataDirectory, recursive: true);
        TryDeleteFile(LogPath);
        TryDeleteDirectoryIfEmpty(Path.GetDirectoryName(DeviceTrustStorePath));
        TryDeleteDirectoryIfEmpty(Path.GetDirectoryName(CaptureMetadataDirectory));
        TryDeleteDirectoryIfEmpty(Path.GetDirectoryName(LogPath));
    }

    private static string DeviceTrustStorePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JalsaLio",
        "device-trust.dat");

    private static string LegacyDeviceTrustStorePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JalsaLio",
        "device-trust.json");

    private static string CaptureMetadataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JalsaLio Desktop",
        "capture-metadata");

    private static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalsaLio Desktop",
        "jalsalio-desktop.log");

    /// <summary>
    /// Folders taken from the detected install come first, followed by all known folders;
    /// duplicates are not removed here.
    /// </summary>
    private static IEnumerable<string> GetCleanupInstallDirectories(ExistingInstall? existing)
    {
        if (existing != null)
        {
            foreach (var directory in GetInstallDirectoriesFromExisting(existing))
            {
                yield return directory;
            }
        }

        foreach (var directory in GetKnownInstallDirectories())
        {
            yield return directory;
        }
    }

    /// <summary>
    /// Yields the registered install location and the folders of both uninstall executables. These
    /// may repeat each other and are not validated here.
    /// </summary>
    private static IEnumerable<string> GetInstallDirectoriesFromExisting(ExistingInstall existing)
    {
        if (!string.IsNullOrWhiteSpace(existing.InstallLocation))
        {
            yield return existing.InstallLocation;
        }

        foreach (var command in new[] { existing.QuietUninstallString, existing.UninstallString })
        {
            var executablePath = TryExtractExecutablePath(command);
            if (!string.IsNullOrWhiteSpace(executablePath))
            {
                var directory = Path.GetDirectoryName(executablePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    yield return directory;
                }
            }
        }
    }

    private static string? TryExtractExecutablePath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var endQuote = trimmed.IndexOf('"', 1);
            return endQuote > 1 ? trimmed[1..endQuote] : null;
        }

        var exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeIndex < 0 ? null : trimmed[..(exeIndex + 4)];
    }

    /// <summary>
    /// Opens the uninstall key writable and deletes each child whose display name matches the app.
    /// Each child is read and closed before its deletion is attempted.
    /// </summary>
    private static void DeleteRegistryEntriesByDisplayName(RegistryKey root)
    {
        using var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true);
        if (uninstall == null) return;

        foreach (var child in uninstall.GetSubKeyNames())
        {
            string displayName;
            using (var key = uninstall.OpenSubKey(child))
                displayName = key?.GetValue("DisplayName") as string ?? "";

            if (IsJalsaLioDisplayName(displayName))
            {
                TryDeleteRegistryKey(uninstall, child);
            }
        }
    }

    /// <summary>
    /// Deletes every file under the root except the excluded one, then tries the subfolders from
    /// the longest path down so children go before their parents. A folder still holding the
    /// excluded file fails to delete, and that failure is ignored.
    /// </summary>
    private static void DeleteDirectoryContentsExcept(string root, string excludedFile)
    {
        var excludedFullPath = Path.GetFullPath(excludedFile);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            if (!Path.GetFullPath(file).Equals(excludedFullPath, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(file);
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                     .OrderByDescending(path => path.Length))
        {
            TryDeleteDirectory(directory, recursive: false);
        }
    }

    /// <summary>
    /// True when the candidate equals the root or lies inside it, ignoring case. Because a
    /// separator is appended to the root, C:\Program Files2 is not treated as a child of C:\Program
    /// Files.
    /// </summary>
    private static bool IsSameOrChildPath(string candidatePath, string rootPath)
    {
        var candidate = Path.GetFullPath(candidatePath);
        var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
               candidate.TrimEnd(Path.DirectorySeparatorChar).Equals(root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs a hidden console process and returns its exit code. It returns 0 right after starting
    /// when not waiting, -2 after killing the process tree on timeout, and -1 when the process
    /// cannot be started; no caller in this class checks the result.
    /// </summary>
    private static int RunProcess(string fileName, string arguments = "", bool wait = true, int timeoutMilliseconds = 120000)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            process.Start();
            if (!wait)
                return 0;

            if (!process.WaitForExit(timeoutMilliseconds))
            {
                try { process.Kill(true); } catch { }
                return -2;
            }

            return process.ExitCode;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Clears read-only and other attributes before deleting, because File.Delete refuses read-only
    /// files; missing files and errors are ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    private static void TryDeleteDirectory(string path, bool recursive = false)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive);
            }
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// Deletes the folder only when it has no files or subfolders left; blank or missing paths are
    /// ignored.
    /// </summary>
    private static void TryDeleteDirectoryIfEmpty(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }

        try
        {
            if (!Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    private static void TryDeleteRegistryKey(RegistryKey root, string subKey)
    {
        try
        {
            root.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// Discards every report; used by the silent modes, which have no UI.
    /// </summary>
    private sealed class NoOpProgress : IProgress<InstallerProgress>
    {
        public static readonly NoOpProgress Instance = new();
        public void Report(InstallerProgress value)
        {
        }
    }

    /// <summary>
    /// Describes an install found in the registry or on disk. Strings are empty rather than null
    /// when values are missing, and Source names the hive and view or "install folder" where it was
    /// found.
    /// </summary>
    public sealed record ExistingInstall(
        string InstallLocation,
        string QuietUninstallString,
        string UninstallString,
        string DisplayName,
        string Source)
    {
        /// <summary>
        /// Shown to the user as the location, falling back to the raw uninstall command when no
        /// install location was recorded.
        /// </summary>
        public string DisplayPath => string.IsNullOrWhiteSpace(InstallLocation) ? UninstallString : InstallLocation;
        public bool HasRegisteredUninstaller =>
            !string.IsNullOrWhiteSpace(QuietUninstallString) ||
            !string.IsNullOrWhiteSpace(UninstallString);

        /// <summary>
        /// Returns null for a missing key, or for a key with none of InstallLocation,
        /// QuietUninstallString and UninstallString, so empty entries never count as installs. A
        /// missing DisplayName defaults to the app name.
        /// </summary>
        public static ExistingInstall? FromRegistryKey(RegistryKey? key, string source)
        {
            if (key == null) return null;
            var installLocation = key.GetValue("InstallLocation") as string ?? "";
            var quietUninstall = key.GetValue("QuietUninstallString") as string ?? "";
            var uninstall = key.GetValue("UninstallString") as string ?? "";
            var displayName = key.GetValue("DisplayName") as string ?? AppName;

            if (string.IsNullOrWhiteSpace(installLocation) &&
                string.IsNullOrWhiteSpace(quietUninstall) &&
                string.IsNullOrWhiteSpace(uninstall))
            {
                return null;
            }

            return new ExistingInstall(installLocation, quietUninstall, uninstall, displayName, source);
        }
    }
}
