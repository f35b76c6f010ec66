/*
 * Exposes the current AppConfig and persists it through Save.
 */
using JalsaLio.Native.Services;

namespace JalsaLio.Native.Services.Interfaces
{
    internal interface ISettingsService
    {
        AppConfig Current { get; }

        void Save();
    }
}
