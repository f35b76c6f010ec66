/*
 * Points HOME, the XDG folders, TMPDIR and the working directory at a fresh temporary folder before any
 * project type is used, because both programs compute their data paths once per process and the
 * installer deletes some of them recursively.
 */
using System.Runtime.CompilerServices;

// The installer's uninstall deletes the app data folders that the receiver tests write in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalsaLio.Tests;

internal static class TestSandbox
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Path.Combine(Path.GetTempPath(), "jalsalio-tests-" + Guid.NewGuid().ToString("N"));
        foreach (var (variable, folder) in new[] { ("HOME", "home"), ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("TMPDIR", "tmp") })
        {
            var path = Path.Combine(Root, folder);
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable(variable, path);
        }

        var work = Path.Combine(Root, "work");
        Directory.CreateDirectory(work);
        Environment.CurrentDirectory = work;
    }
}
