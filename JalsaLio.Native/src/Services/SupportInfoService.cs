/*
 * Builds a plain-text help-desk report from a ServerState snapshot and the application info.
 * BuildReport writes fixed sections in order: application, system, deployment, receiver, security,
 * data handling and licenses. It mixes live values such as counts, paths, uptime and whether trust
 * files exist with fixed text lines. FormatCapabilities and FormatReceiverUptime are public so
 * callers can show the same wording outside the report. Nothing is cached, so every call reads the
 * state, the clock and the file system again.
 */
using System;
using System.Linq;
using System.Text;
using JalsaLio.Native.Models;
using JalsaLio.Native.Services.Interfaces;

namespace JalsaLio.Native.Services;

internal sealed class SupportInfoService : ISupportInfoService
{
    private readonly IAppInfoService _appInfoService;

    public SupportInfoService(IAppInfoService appInfoService)
    {
        _appInfoService = appInfoService;
    }

    public string BuildReport(ServerState state)
    {
        var info = _appInfoService.Current;

        // ── Key metrics ──
        int signedDevices = state.Devices.Count(d => d.AuthMode == "signed-v2");
        // The signed count comes from the device list and the total from the stats, so they can
        // differ, for example "2/3 signed-v2".
        int trustedTotal = state.Stats.TrustedDevices;
        string keyStorePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalsaLio", "device-trust.dat");
        string legacyJsonPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalsaLio", "device-trust.json");
        // Only existence is checked; neither trust file is opened.
        bool hasEncryptedTrust = System.IO.File.Exists(keyStorePath);
        bool hasLegacyPlaintextTrust = System.IO.File.Exists(legacyJsonPath);

        var builder = new StringBuilder();
        builder.AppendLine("JalsaLio Desktop support information");
        // Uses the round-trip "O" format with the local offset.
        builder.AppendLine($"Generated: {DateTimeOffset.Now:O}");
        builder.AppendLine();

        builder.AppendLine("── Application ──");
        builder.AppendLine($"Application: {info.VersionText}");
        builder.AppendLine($"Build: {info.BuildText}");
        builder.AppendLine("Edition: Professional");
        builder.AppendLine();

        builder.AppendLine("── System ──");
        builder.AppendLine($"Machine: {Environment.MachineName}");
        builder.AppendLine($"OS: {info.OperatingSystemText}");
        builder.AppendLine($"Runtime: {info.RuntimeText}");
        builder.AppendLine($"Process: {info.ArchitectureText}");
        builder.AppendLine();

        // ProcessPath can be null; it is shown as "Unknown" here and in the install type.
        string? exePath = Environment.ProcessPath;

        builder.AppendLine("── Deployment & Integration ──");
        builder.AppendLine($"Install type: {ResolveInstallType(exePath)}");
        builder.AppendLine($"Executable: {exePath ?? "Unknown"}");
        builder.AppendLine($"Config path: {AppConfig.ConfigPath}");
        builder.AppendLine($"Storage path: {state.StoragePath}");
        // A fixed text line; no mutex is queried.
        builder.AppendLine("Single instance mutex: Local\\DorvaLio.JalsaLioDesktop.App");
        builder.AppendLine();

        // Computed once and used only for the network line below.
        LanTransportSummary transport = LanTransportInspector.ResolveForState(state);

        builder.AppendLine("── Receiver ──");
        builder.AppendLine($"Receiver: {(state.Running ? "Listening" : "Offline")}");
        builder.AppendLine($"Uptime: {FormatReceiverUptime(state)}");
        builder.AppendLine($"Network: {LanTransportInspector.FormatSupportNetworkLine(state.Addresses.Count, transport)}");
        builder.AppendLine($"Storage: {state.StoragePath}");
        // For example "1 connected; 2/5 trusted".
        builder.AppendLine($"Devices: {state.Stats.ConnectedDevices} connected; {state.Stats.TrustedDevices}/{state.MaxDevices} trusted");
        builder.AppendLine($"Captures: {state.Stats.ImagesReceived}; {FormatBytes(state.Stats.BytesReceived)}");
        builder.AppendLine($"Protocol: CPS1 (v{state.ProtocolVersion} signed headers)");
        builder.AppendLine($"Capabilities: {FormatCapabilities(state)}");
        builder.AppendLine($"Stay in tray: {(state.StayInTray ? "Enabled" : "Disabled")}");
        builder.AppendLine();

        builder.AppendLine("── Security & Compliance ──");
        builder.AppendLine("Transport: CPS1 binary framing with signed headers");
        builder.AppendLine($"Device identity: P-256 ECDSA ({signedDevices}/{trustedTotal} signed-v2)");
        builder.AppendLine($"Header signing: SHA256withECDSA (protocol v{state.ProtocolVersion})");
        builder.AppendLine("Body integrity: SHA-256 content hash");
        // The encrypted file wins when both exist, so "DPAPI-encrypted" can appear next to a
        // legacy file marked as present.
        builder.AppendLine($"Trust store: {(hasEncryptedTrust ? "DPAPI-encrypted" : hasLegacyPlaintextTrust ? "Legacy plaintext" : "Not created")}");
        builder.AppendLine($"Legacy trust file: {(hasLegacyPlaintextTrust ? "Present (pending removal)" : "None")}");
        builder.AppendLine("Heartbeat auth: HMAC-SHA256 with anti-replay");
        builder.AppendLine();

        builder.AppendLine("── Data Handling ──");
        builder.AppendLine("Capture storage: Local filesystem only");
        builder.AppendLine("Cloud sync: None (LAN-only architecture)");
        builder.AppendLine("Telemetry: None collected");
        builder.AppendLine("Internet required: No");
        builder.AppendLine();

        // Fixed license lines, not read from the loaded assemblies.
        builder.AppendLine("── Third-Party Licenses ──");
        builder.AppendLine("Microsoft.Extensions.DependencyInjection 8.0.1: MIT");
        builder.AppendLine("ClosedXML 0.104.2: MIT");
        builder.AppendLine("ClosedXML.Parser 1.3.0: MIT");
        builder.AppendLine("DocumentFormat.OpenXml 3.5.1: MIT");
        builder.AppendLine("QRCoder 1.6.0: MIT");
        builder.AppendLine("System.Management 8.0.0: MIT");
        builder.AppendLine("System.IO.Ports 8.0.0: MIT");
        builder.AppendLine(".NET 8 WPF / WinForms: MIT");

        return builder.ToString();
    }

    /// <summary>
    /// An empty list gives a default phrase; otherwise the items are joined as "a, b, c".
    /// </summary>
    public string FormatCapabilities(ServerState state)
    {
        if (state.Capabilities.Count == 0)
        {
            return "Secure local capture receive, device trust, desktop control";
        }

        return string.Join(", ", state.Capabilities);
    }

    public string FormatReceiverUptime(ServerState state)
    {
        // Not running takes precedence over any recorded start time.
        if (!state.Running)
        {
            return "Receiver is not running";
        }

        // A running receiver with no start time gets a generic line without a duration.
        if (state.Stats.StartedAt is not { } startedAt)
        {
            return "Receiver is listening";
        }

        var elapsed = DateTimeOffset.Now - startedAt;
        // Clamped so a start time in the future reads "0s" rather than a negative span.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Each band truncates: 26.5 h gives "1d 2h", 90 min gives "1h 30m", 75 s gives "1m 15s"
        // and 59.9 s gives "59s".
        if (elapsed.TotalDays >= 1)
        {
            return $"Listening for {(int)elapsed.TotalDays}d {elapsed.Hours}h";
        }

        if (elapsed.TotalHours >= 1)
        {
            return $"Listening for {(int)elapsed.TotalHours}h {elapsed.Minutes}m";
        }

        if (elapsed.TotalMinutes >= 1)
        {
            return $"Listening for {elapsed.Minutes}m {elapsed.Seconds}s";
        }

        return $"Listening for {elapsed.Seconds}s";
    }

    /// <summary>
    /// Case-insensitive substring checks where order matters: a path that contains both
    /// "WindowsApps" and "Program Files" is reported as an MSIX package.
    /// </summary>
    private static string ResolveInstallType(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return "Unknown";
        }

        if (exePath.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase))
        {
            return "MSIX package";
        }

        if (exePath.Contains("Program Files", StringComparison.OrdinalIgnoreCase) ||
            exePath.Contains("ProgramFiles", StringComparison.OrdinalIgnoreCase))
        {
            return "Installed (Program Files)";
        }

        return "Standalone";
    }

    /// <summary>
    /// Uses base 1024 with one decimal in the current culture: 1023 gives "1023 B", 1536 gives "1.5
    /// KB" and 1048576 gives "1.0 MB". Negative values fall through to the plain byte form.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / 1024.0 / 1024.0:0.0} MB";
        }

        if (bytes >= 1024)
        {
            return $"{bytes / 1024.0:0.0} KB";
        }

        return $"{bytes} B";
    }
}
