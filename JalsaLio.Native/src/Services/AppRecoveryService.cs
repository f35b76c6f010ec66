/*
 * Tracks whether the desktop app's sessions end cleanly, using a single JSON file under the user's
 * local application data folder, and relaunches the executable after a fatal failure. No state is
 * kept in memory, so every method reads the file, changes it and writes it back. A relaunched
 * instance gets the recovered flag and the failed process's ID. It should call
 * WaitForPreviousInstanceExit before MarkApplicationStarted. Fatal failures are counted while each
 * one falls within ten minutes of the last, and relaunching stops once the count passes three.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalsaLio.Native.Services.Interfaces;

namespace JalsaLio.Native.Services;

/// <summary>
/// Keeps the operator's workstation available when an unexpected interruption happens.
///
/// The protocol is intentionally simple: mark the session as clean during a normal exit; the next
/// launch reports an unclean session. After a fatal failure a new instance is started, which waits
/// for the failed one to exit. This gives us an automatic recovery path without requiring a
/// Windows service, scheduled task, or administrator prompt.
/// </summary>
internal sealed class AppRecoveryService : IAppRecoveryService
{
    private const string RecoveredArg = "--jalsalio-recovered";
    private const string WaitForPidArg = "--jalsalio-wait-for-pid";
    /// <summary>
    /// Relaunches happen for counts 1, 2 and 3. The fourth fatal failure inside the window returns
    /// false without starting a new process.
    /// </summary>
    private const int MaxRecoveryAttempts = 3;

    /// <summary>
    /// The window is measured from LastFailureAt, not from StartedAt.
    /// </summary>
    private static readonly TimeSpan RecoveryWindow = TimeSpan.FromMinutes(10);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly ILoggingService _logger;

    public AppRecoveryService(ILoggingService logger)
    {
        _logger = logger;
    }

    private static string RecoveryStatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalsaLio Desktop",
        "recovery.json");

    public void WaitForPreviousInstanceExit(string[] args)
    {
        var index = Array.IndexOf(args, WaitForPidArg);
        // The flag must be followed by a value. If it is missing or last in the list, startup
        // continues without waiting.
        if (index < 0 || index + 1 >= args.Length)
        {
            return;
        }

        if (!int.TryParse(args[index + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
        {
            return;
        }

        try
        {
            using var process = Process.GetProcessById(pid);
            // Waits at most 15 seconds. The result is ignored, so startup goes on even if the old
            // process is still alive.
            process.WaitForExit(15_000);
        }
        catch (ArgumentException)
        {
            // The previous process already exited, which is the normal success path.
        }
        catch (Exception ex)
        {
            _logger.Write("Recovery wait skipped", ex);
        }
    }

    public RecoveryStartupResult MarkApplicationStarted(string[] args)
    {
        var previous = ReadState();
        var recovered = args.Contains(RecoveredArg, StringComparer.OrdinalIgnoreCase);
        var cleanExit = previous?.CleanExit ?? true;
        // A missing or unreadable file counts as a clean exit, so nothing is reported. An unclean
        // record whose process is still running is not reported either.
        var unexpectedInterruption = previous is not null && !cleanExit && !IsProcessRunning(previous.ProcessId);

        // CleanExit is set to false right away, so a crash before MarkCleanExit shows up at the
        // next start. Attempts carry over only inside the window. For example, a relaunched
        // instance with 2 attempts keeps 2, and its next fatal failure makes 3.
        WriteState(new RecoveryState
        {
            ProcessId = Environment.ProcessId,
            StartedAt = DateTimeOffset.Now,
            CleanExit = false,
            LastFailureAt = previous?.LastFailureAt,
            LastFailureContext = previous?.LastFailureContext,
            RecoveryAttempts = IsInsideRecoveryWindow(previous) ? previous!.RecoveryAttempts : 0
        });

        // The message is empty when neither the recovered flag nor an interruption applies.
        var message = recovered || unexpectedInterruption
            ? "JalsaLio reopened automatically after an unexpected interruption."
            : string.Empty;
        return new RecoveryStartupResult(recovered || unexpectedInterruption, message);
    }

    public void MarkCleanExit()
    {
        // Reading the file first keeps the failure fields and the attempt count that
        // MarkApplicationStarted stored.
        var state = ReadState() ?? new RecoveryState();
        state.ProcessId = Environment.ProcessId;
        state.CleanExit = true;
        state.CleanExitAt = DateTimeOffset.Now;
        WriteState(state);
    }

    public void RecordHandledFailure(Exception exception, string context)
    {
        _logger.Write(context, exception);
        var state = ReadState() ?? new RecoveryState();
        state.ProcessId = Environment.ProcessId;
        // The session stays marked unclean until MarkCleanExit runs.
        state.CleanExit = false;
        state.LastFailureAt = DateTimeOffset.Now;
        state.LastFailureContext = context;
        WriteState(state);
    }

    public bool ScheduleRestartAfterFatalFailure(Exception exception, string context)
    {
        _logger.Write(context, exception);
        var previous = ReadState();
        // Example: a previous failure 4 minutes ago with 2 attempts gives 3. One 11 minutes ago,
        // or none at all, gives 1. The state is written before the limit check, so the count grows
        // even after relaunching has paused.
        var attempts = IsInsideRecoveryWindow(previous) ? previous!.RecoveryAttempts + 1 : 1;
        WriteState(new RecoveryState
        {
            ProcessId = Environment.ProcessId,
            StartedAt = previous?.StartedAt ?? DateTimeOffset.Now,
            CleanExit = false,
            LastFailureAt = DateTimeOffset.Now,
            LastFailureContext = context,
            RecoveryAttempts = attempts
        });

        if (attempts > MaxRecoveryAttempts)
        {
            _logger.Write("Automatic recovery paused after repeated interruptions", null);
            return false;
        }

        return TryLaunchRecoveryProcess();
    }

    private static bool TryLaunchRecoveryProcess()
    {
        var executable = Environment.ProcessPath;
        // Environment.ProcessPath can be null, and the file may no longer exist. Either way, no
        // relaunch is possible.
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            return false;
        }

        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false
        };
        // ArgumentList passes each argument on its own, so no command-line quoting is needed.
        startInfo.ArgumentList.Add(RecoveredArg);
        startInfo.ArgumentList.Add(WaitForPidArg);
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        Process.Start(startInfo);
        return true;
    }

    private static bool IsInsideRecoveryWindow(RecoveryState? state)
    {
        return state?.LastFailureAt is { } failedAt && DateTimeOffset.Now - failedAt <= RecoveryWindow;
    }

    private static bool IsProcessRunning(int processId)
    {
        // A zero or negative ID, such as the default of a record without one, counts as not
        // running.
        if (processId <= 0)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch
        {
            // Any lookup failure, including an ID with no matching process, counts as not running.
            return false;
        }
    }

    private static RecoveryState? ReadState()
    {
        try
        {
            if (!File.Exists(RecoveryStatePath))
            {
                return null;
            }

            var json = File.ReadAllText(RecoveryStatePath);
            // Properties that are absent from the JSON keep their defaults. For example, CleanExit
            // stays true.
            return JsonSerializer.Deserialize<RecoveryState>(json);
        }
        catch
        {
            // The recovery sidecar is diagnostic only. A damaged marker must never block startup.
            return null;
        }
    }

    private static void WriteState(RecoveryState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecoveryStatePath)!);
            File.WriteAllText(RecoveryStatePath, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch
        {
            // Recovery observability must not create a second failure path.
        }
    }

    /// <summary>
    /// CleanExit defaults to true, so a new or partly filled record reads as a clean exit unless it
    /// is set otherwise.
    /// </summary>
    private sealed class RecoveryState
    {
        public int ProcessId { get; set; }

        public DateTimeOffset StartedAt { get; set; }

        public bool CleanExit { get; set; } = true;

        public DateTimeOffset? CleanExitAt { get; set; }

        public DateTimeOffset? LastFailureAt { get; set; }

        public string? LastFailureContext { get; set; }

        public int RecoveryAttempts { get; set; }
    }
}
