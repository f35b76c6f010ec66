/*
 * Exposes the application's current AppInfo.
 */
using JalsaLio.Native.Services;

namespace JalsaLio.Native.Services.Interfaces
{
    internal interface IAppInfoService
    {
        AppInfo Current { get; }
    }
}
