/*
 * The LAN receiver (temporary surface; the protocol and bodies follow).
 */
using System.IO;
using JalsaLio.Native.Models;

namespace JalsaLio.Native.Services;

public sealed class JalsaLioServer
{
    public JalsaLioServer(string storagePath, int? port, string captureSubfolder)
    {
        _storagePath = storagePath;
        _port = port ?? 47810;
        _selectedFolder = captureSubfolder ?? "";
    }

    private string _storagePath;
    private readonly int _port;
    private string _selectedFolder;

    public event Action<ServerState>? StateChanged;
    public event Action<ActivityItem>? Activity;
    public event Action<CaptureReceived>? ImageReceived;
    public event Action<SavedCapture>? CaptureRenamed;
    public event Action<string, string>? CaptureDeleted;
    public event Action<DeviceSummary>? DevicePaired;

    public Func<DesktopRuntimeState>? DesktopRuntimeStateProvider { get; set; }
    public Func<bool, Task<DesktopRuntimeState>>? SetStayInTrayAsync { get; set; }
    public Func<bool, Task<DesktopRuntimeState>>? SetDesktopWindowOpenAsync { get; set; }
    public Action? QuitRequested { get; set; }

    public string LegacyTrustStorePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalsaLio", "device-trust.json");

    public ServerState GetState() => new() { Port = _port, StoragePath = _storagePath, SelectedFolder = _selectedFolder, MaxDevices = 6 };
    public Task StartAsync() => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
    public string BuildPairingPayloadJson() => "{}";
    public ServerState RotatePairingKey() => GetState();
    public ServerState SetStoragePath(string storagePath) { _storagePath = storagePath; return GetState(); }
    public ServerState SelectCaptureSubfolder(string folderName) { _selectedFolder = folderName ?? ""; return GetState(); }
    public IReadOnlyList<SavedCapture> ListSavedCaptures() => [];
    public SavedCapture? RenameSavedCapture(string captureId, string newName) => null;
    public void ClearSavedCaptures() { }
    public byte[] LoadFile(string path) => File.ReadAllBytes(path);
    public ServerState RemoveTrustedDevice(string deviceId) => GetState();
    public ServerState RemoveBlockedDevice(string deviceId) => GetState();
    public ServerState BlockDevice(string deviceId) => GetState();
    public ServerState UnblockDevice(string deviceId, bool reconnectTrusted) => GetState();
    public void BroadcastDesktopSettings(string reason) { }
    public bool EnsureTrustStorePersistedIfActive() => false;
}
