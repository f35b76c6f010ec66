/*
 * Picks a display label for a capture header: the device name, or the device id when the name is
 * null, empty or whitespace.
 */
using JalsaLio.Native.Models;

namespace JalsaLio.Native.Services;

internal static class CaptureHeaderExtensions
{
    public static string DeviceNameOrId(this CaptureHeader header)
    {
        return string.IsNullOrWhiteSpace(header.DeviceName)
            ? header.DeviceId
            : header.DeviceName;
    }
}
