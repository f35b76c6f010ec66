/*
 * Loads AppConfig once at construction and always exposes that same instance; Save writes its
 * current values back.
 */
using JalsaLio.Native.Services.Interfaces;

namespace JalsaLio.Native.Services;

internal sealed class SettingsService : ISettingsService
{
    public SettingsService()
    {
        Current = AppConfig.Load();
    }

    public AppConfig Current { get; }

    public void Save()
    {
        Current.Save();
    }
}
