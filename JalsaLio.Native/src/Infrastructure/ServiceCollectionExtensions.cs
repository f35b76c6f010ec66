/*
 * Registers the desktop app's services in a DI container: the helper services as single shared
 * instances, a JalsaLioServer built from the stored settings, and a MainWindow that receives all of
 * them through its constructor.
 */
using JalsaLio.Native.Services;
using JalsaLio.Native.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace JalsaLio.Native.Infrastructure;

internal static class ServiceCollectionExtensions
{
    public static IServiceCollection AddJalsaLioDesktop(this IServiceCollection services)
    {
        services.AddSingleton<IAppRecoveryService, AppRecoveryService>();
        services.AddSingleton<IAppInfoService, AppInfoService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<ILoggingService, LoggingService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<ISupportInfoService, SupportInfoService>();
        services.AddSingleton<IQrScannerService, QrScannerService>();

        // The factory runs once, on the first request, so the server takes the storage path and
        // capture subfolder as they stand in the settings at that moment.
        services.AddSingleton<JalsaLioServer>(provider =>
        {
            var settings = provider.GetRequiredService<ISettingsService>();
            var snapshot = settings.Current;
            return new JalsaLioServer(snapshot.StoragePath, null, snapshot.CaptureSubfolder);
        });

        // Transient, so every resolve creates a new window, but each window gets the same
        // singleton services and the same server instance.
        services.AddTransient<MainWindow>(provider => new MainWindow(
            provider.GetRequiredService<ISettingsService>(),
            provider.GetRequiredService<ILoggingService>(),
            provider.GetRequiredService<IAppInfoService>(),
            provider.GetRequiredService<ISupportInfoService>(),
            provider.GetRequiredService<IClipboardService>(),
            provider.GetRequiredService<IQrScannerService>(),
            provider.GetRequiredService<JalsaLioServer>()));

        return services;
    }
}
