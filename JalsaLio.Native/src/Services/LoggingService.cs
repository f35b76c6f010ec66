/*
 * Exposes the static NativeAppLogger through ILoggingService. Nothing is ever written. The first
 * PurgeExistingLogs or Write call deletes the log file under the local application data folder,
 * and every later call returns at once.
 */
using System.IO;
using JalsaLio.Native.Services.Interfaces;

namespace JalsaLio.Native.Services;

internal sealed class LoggingService : ILoggingService
{
    public string LogPath => NativeAppLogger.LogPath;

    public void PurgeExistingLogs()
    {
        NativeAppLogger.PurgeExistingLogs();
    }

    public void Write(string message, Exception? exception = null)
    {
        NativeAppLogger.Write(message, exception);
    }
}

/// <summary>
/// Diagnostic logging was removed to avoid failure-heavy log spam under disk, antivirus, or network pressure.
/// Existing logs are purged at startup; all write operations are no-ops.
/// </summary>
internal static class NativeAppLogger
{
    private static readonly object SyncRoot = new();
    private static bool _purged;

    public static string LogPath
    {
        get
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localApp, "JalsaLio Desktop", "jalsalio-desktop.log");
        }
    }

    public static void Write(string message, Exception? exception = null)
    {
        PurgeExistingLogs();
    }

    public static void PurgeExistingLogs()
    {
        // This check runs without the lock. The second check inside the lock stops two threads
        // from both attempting the delete.
        if (_purged)
        {
            return;
        }

        lock (SyncRoot)
        {
            if (_purged)
            {
                return;
            }

            try
            {
                if (File.Exists(LogPath))
                {
                    File.Delete(LogPath);
                }
            }
            catch
            {
                // Purge is best-effort; must never affect startup or capture ingest.
            }

            // The flag is set even when deletion threw, so each process attempts the purge at most
            // once.
            _purged = true;
        }
    }
}
