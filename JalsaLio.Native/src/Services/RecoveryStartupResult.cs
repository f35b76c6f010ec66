/*
 * Startup recovery result: whether the last run exited unexpectedly, plus a message.
 */
namespace JalsaLio.Native.Services
{
    internal sealed record RecoveryStartupResult(bool RecoveredFromUnexpectedExit, string Message);
}
