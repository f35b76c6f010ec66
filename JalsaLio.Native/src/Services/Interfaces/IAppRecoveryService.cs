/*
 * Declares the recovery contract: waiting on a previous instance, marking start and clean exit,
 * recording failures, and scheduling a restart.
 */
using System;

namespace JalsaLio.Native.Services.Interfaces
{
    internal interface IAppRecoveryService
    {
        void WaitForPreviousInstanceExit(string[] args);

        RecoveryStartupResult MarkApplicationStarted(string[] args);

        void MarkCleanExit();

        void RecordHandledFailure(Exception exception, string context);

        bool ScheduleRestartAfterFatalFailure(Exception exception, string context);
    }
}
