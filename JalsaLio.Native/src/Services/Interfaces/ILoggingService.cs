/*
 * Logging contract: a log path, purging existing logs, and writing messages with optional
 * exceptions.
 */
using System;

namespace JalsaLio.Native.Services.Interfaces
{
    internal interface ILoggingService
    {
        string LogPath { get; }

        void PurgeExistingLogs();

        void Write(string message, Exception? exception = null);
    }
}
