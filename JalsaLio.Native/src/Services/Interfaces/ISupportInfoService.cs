/*
 * Builds a support report and formatted capability and uptime text from a ServerState.
 */
using JalsaLio.Native.Models;

namespace JalsaLio.Native.Services.Interfaces
{
    internal interface ISupportInfoService
    {
        string BuildReport(ServerState state);
        string FormatCapabilities(ServerState state);
        string FormatReceiverUptime(ServerState state);
    }
}
