using System.IO.Compression;
using JalsaLio.Installer;

namespace JalsaLio.Tests;

/// <summary>
/// The installer carries the real app as its embedded payload.zip and extracts it.
/// </summary>
public class InstallerPayloadTests
{
    [Fact]
    public async Task InstallExtractsThePayloadBeforeTheRegistryStep()
    {
        var target = InstallerEngine.UserInstallDirectory;
        var reports = new List<InstallerProgress>();

        // The installed-apps entry is the last step and needs the Windows registry, which Linux
        // lacks: everything before it has run when it throws.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => new InstallerEngine().InstallAsync(
            new InstallOptions(target, true, true, true, true), new SyncProgress(reports), CancellationToken.None));

        Assert.True(File.Exists(Path.Combine(target, "JalsaLio Desktop.exe")));
        var extraction = reports.Where(report => report.Step == "Extracting JalsaLio Desktop").Select(report => report.Fraction).ToList();
        Assert.Equal(0.34, extraction[0], 3);
        Assert.Equal(0.78, extraction[^1], 3);
        Assert.Equal(extraction.Order(), extraction);
        Assert.Equal("Registering uninstall entry", reports[^1].Step);
    }

    [Fact]
    public void PreflightReportsThePayloadSize()
    {
        using var payload = typeof(InstallerEngine).Assembly.GetManifestResourceStream("payload.zip")!;
        using var archive = new ZipArchive(payload);

        var snapshot = InstallerEngine.GetPreflightSnapshot(InstallerEngine.UserInstallDirectory);

        Assert.Equal(archive.Entries.Sum(entry => entry.Length), snapshot.RequiredBytes);
        Assert.NotEqual(110_000_000L, snapshot.RequiredBytes);
    }
}
