/*
 * Exercises the installer's entry point and engine helpers. It checks how switches and the
 * executable's own name choose install or uninstall and silent or interactive, where a silent
 * install takes its target, and which target folders count as supported. It also checks that
 * silent runs report through exit codes and a log file. Two tests call Program.Main in-process.
 * One starts a copied .NET host as a separate process, so the uninstaller runs from a folder of
 * its own. The rest call static engine methods, and the refused-install test records progress
 * synchronously through SyncProgress to show that nothing was reported.
 */
using JalsaLio.Installer;

namespace JalsaLio.Tests;

/// <summary>
/// The installer's start and silent modes and the rules they rest on.
/// </summary>
public class InstallerLaunchTests
{
    /// <summary>
    /// Per-user Programs folder under local app data; the tests below treat it as an allowed
    /// install root.
    /// </summary>
    private static readonly string LocalPrograms = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");

    [Fact]
    public void SilentInstallIntoUnsupportedTargetExitsWithOneAndLogsTheFailure()
    {
        // The silent-install log has a fixed name in the temp folder and is read back after Main
        // returns.
        var logPath = Path.Combine(Path.GetTempPath(), "JalsaLio-Desktop-Setup-silent.log");
        // The target lies under the sandbox root, outside every allowed root, so the silent
        // install must refuse it.
        var target = Path.Combine(TestSandbox.Root, "elsewhere", "JalsaLio Desktop");

        // The /D= value is wrapped in quotes; ExtractSilentTargetDirectory strips them, as a test
        // below shows.
        var exitCode = Program.Main(["/S", $"/D=\"{target}\""]);

        Assert.Equal(1, exitCode);
        Assert.Contains("SilentInstall failed", File.ReadAllText(logPath));
        Assert.Contains(target, File.ReadAllText(logPath));
    }

    [Fact]
    public void SilentUninstallRemovesInstalledFilesAndLinkedDevices()
    {
        // A fake installed app goes into the per-user Programs folder, and a device trust file
        // goes under roaming app data. The uninstall must remove both.
        var installDirectory = Path.Combine(LocalPrograms, "JalsaLio");
        Directory.CreateDirectory(installDirectory);
        File.WriteAllText(Path.Combine(installDirectory, "JalsaLio Desktop.exe"), "app");
        var trustStore = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalsaLio", "device-trust.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(trustStore)!);
        File.WriteAllText(trustStore, "trust");

        var exitCode = Program.Main(["--silent-uninstall"]);

        // The registry, taskkill and netsh are missing on Linux; the engine tolerates that.
        Assert.Equal(0, exitCode);
        Assert.False(Directory.Exists(installDirectory));
        Assert.False(File.Exists(trustStore));
    }

    [Fact]
    public void SilentUninstallRunFromAnAppNamedFolderOutsideTheInstallRootsLeavesItAlone()
    {
        // The uninstaller also cleans its own folder, so it runs here from a copy of the .NET host
        // placed in a downloads folder that carries an app folder name.
        var dotnetRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "..", "..", ".."));
        // The copy goes into an app-named folder under a sandbox downloads folder, which is
        // outside every install root.
        var folder = Path.Combine(TestSandbox.Root, "Downloads", "JalsaLio");
        // Copies the host folder, the folder holding the core library, and the dotnet executable.
        // Each keeps its path relative to the dotnet root, so the copied dotnet finds its runtime.
        foreach (var file in Directory.EnumerateFiles(Path.Combine(dotnetRoot, "host"), "*", SearchOption.AllDirectories)
                     .Concat(Directory.EnumerateFiles(Path.GetDirectoryName(typeof(object).Assembly.Location)!))
                     .Append(Path.Combine(dotnetRoot, "dotnet")))
        {
            var copy = Path.Combine(folder, Path.GetRelativePath(dotnetRoot, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // A user file that must still be there after the uninstall.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "user data");
        // The test assembly path without its extension; its runtimeconfig and deps files let
        // dotnet exec load the installer assembly with the test's dependencies.
        var tests = Path.ChangeExtension(typeof(InstallerLaunchTests).Assembly.Location, null);

        // Started from the copied dotnet, so the uninstaller's own folder is the downloads copy
        // rather than the test output folder.
        using var uninstaller = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(folder, "dotnet"),
            ["exec", "--runtimeconfig", tests + ".runtimeconfig.json", "--depsfile", tests + ".deps.json", typeof(Program).Assembly.Location, "--silent-uninstall"]))!;
        uninstaller.WaitForExit();

        Assert.Equal(0, uninstaller.ExitCode);
        Assert.True(File.Exists(Path.Combine(folder, "notes.txt")));
        // The uninstaller left the folder in place, so the test removes it.
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Rows: --silent-uninstall wins over a plain setup name. /S gives a silent install even when
    /// the name begins with Uninstall. Lowercase /s with the digit-suffixed uninstaller name gives
    /// a silent uninstall. --uninstall with /D= stays interactive. An unknown switch falls back to
    /// an interactive install.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--uninstall", "--silent-uninstall" }, "setup.exe", InstallerLaunchAction.SilentUninstall)]
    [InlineData(new[] { "/S", "/QUIET" }, "Uninstall JalsaLio Desktop.exe", InstallerLaunchAction.SilentInstall)]
    [InlineData(new[] { "/s" }, "Uninstall JalsaLio Desktop 20260101120000.exe", InstallerLaunchAction.SilentUninstall)]
    [InlineData(new[] { "/S" }, "JalsaLio Desktop Setup.exe", InstallerLaunchAction.SilentInstall)]
    [InlineData(new[] { "--uninstall", "/D=x" }, "setup.exe", InstallerLaunchAction.InteractiveUninstall)]
    [InlineData(new[] { "--silent-installer" }, "setup.exe", InstallerLaunchAction.InteractiveInstall)]
    public void LaunchActionFollowsSwitchPrecedenceAndUninstallerName(string[] args, string exeName, InstallerLaunchAction expected)
    {
        // Only the executable's file name varies; the "C:" prefix just makes a full path from it.
        Assert.Equal(expected, InstallerEngine.ResolveLaunchAction(args, Path.Combine("C:", exeName)));
    }

    /// <summary>
    /// The first /D= or --dir= switch wins, matched in any case, with quotes and outer spaces
    /// trimmed. An empty first switch yields null even though a later --dir follows.
    /// </summary>
    [Theory]
    [InlineData(new[] { "/S", "/d=\"C:\\Program Files\\JalsaLio\"" }, "C:\\Program Files\\JalsaLio")]
    [InlineData(new[] { "--DIR= D:\\Apps\\JalsaLio " }, "D:\\Apps\\JalsaLio")]
    [InlineData(new[] { "/D=\"\"", "--dir=C:\\later" }, null)]
    [InlineData(new[] { "/S" }, null)]
    public void SilentTargetComesFromTheFirstDirectorySwitch(string[] args, string? expected)
    {
        Assert.Equal(expected, InstallerEngine.ExtractSilentTargetDirectory(args));
    }

    [Fact]
    public void SupportedTargetsNeedAnAppFolderUnderAnAllowedRoot()
    {
        // A target is supported only as an app-named folder directly under an allowed root.
        // "Other" under the root fails, as does an app name under the sandbox, a sibling root
        // whose name merely starts with the root's path, or blank text.
        Assert.True(InstallerEngine.IsSupportedTargetDirectory(InstallerEngine.UserInstallDirectory));
        Assert.True(InstallerEngine.IsSupportedTargetDirectory(Path.Combine(LocalPrograms, "jalsalio-desktop")));
        Assert.False(InstallerEngine.IsSupportedTargetDirectory(Path.Combine(LocalPrograms, "Other")));
        Assert.False(InstallerEngine.IsSupportedTargetDirectory(Path.Combine(TestSandbox.Root, "JalsaLio Desktop")));
        Assert.False(InstallerEngine.IsSupportedTargetDirectory(Path.Combine(LocalPrograms + "2", "JalsaLio")));
        Assert.False(InstallerEngine.IsSupportedTargetDirectory(" "));
    }

    [Fact]
    public async Task InstallOutsideAllowedRootsIsRefusedBeforeTouchingTheDisk()
    {
        var target = Path.Combine(TestSandbox.Root, "outside", "JalsaLio Desktop");
        // An existing folder holding a user file, so any disk change would show.
        Directory.CreateDirectory(target);
        var keep = Path.Combine(target, "keep.txt");
        File.WriteAllText(keep, "user data");
        var reports = new List<InstallerProgress>();

        // SyncProgress adds each report as it happens, so the list is complete when the exception
        // arrives.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new InstallerEngine().InstallAsync(
            new InstallOptions(target, true, true, true, true), new SyncProgress(reports), CancellationToken.None));

        Assert.True(File.Exists(keep));
        // No progress at all shows the refusal came before the first install step.
        Assert.Empty(reports);
    }
}

/// <summary>
/// Records every report on the engine's own thread, unlike Progress, which posts them later.
/// </summary>
internal sealed class SyncProgress(List<InstallerProgress> reports) : IProgress<InstallerProgress>
{
    public void Report(InstallerProgress value) => reports.Add(value);
}
