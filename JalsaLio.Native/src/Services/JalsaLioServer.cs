/*
 * The LAN receiver. It pairs phones, authenticates every frame they send, saves their captures
 * under the storage path, answers their commands, and keeps the trusted and blocked devices.
 * It touches no WPF type: the window reaches in through the delegates it sets and gets events
 * back, raised on pool threads and never while the server's lock is held.
 *
 * Protocol (version 2)
 * - Ports: TCP on `port` (default 47810), UDP discovery on port + 1, UDP heartbeat on port + 2,
 *   all on every interface.
 * - Frame, both directions over TCP: ASCII "CPS1", a 4-byte big-endian header length (1 byte to
 *   64 KiB), the header as UTF-8 JSON (camelCase names, read case-insensitively), then
 *   `dataLength` body bytes (at most 64 MiB). A frame that breaks these rules closes the
 *   connection. One connection may carry any number of frames. Every request gets one reply: a
 *   frame with an empty body whose JSON has `status` ("ok" or "error"), `message` and the fields
 *   named below. The receiver may also send `{"type":"desktop-settings","reason",
 *   "stayInTray","desktopWindowOpen"}` at any time to a connected device.
 * - `command` "pair": `deviceId`, `deviceName`, `pairingKey` (the 6-digit code) or `pairingToken`
 *   (from the QR), optional `devicePublicKey` (base64 SubjectPublicKeyInfo, P-256). Refused while
 *   the address is locked out after wrong codes, when the code is wrong or expired (codes last
 *   10 minutes), when the device is blocked, or when 6 other devices are trusted. Answers
 *   `deviceId`, `pairingSecret`, `sessionToken`, `name`, `heartbeatPort`, `protocolVersion`.
 * - Every other frame comes from a trusted, unblocked device (`deviceId`). With a stored public key
 *   and `authVersion` >= 2, `headerSignature` (base64 DER ECDSA P-256 / SHA-256) must verify over
 *   "CPS1|{deviceId}|{command}|{captureId}|{fileName}|{timestamp}|{dataLength}|{bodySha256}";
 *   otherwise `sessionToken` must match. A device paired without a key may register one by
 *   sending `devicePublicKey`. A frame with a body, or with `bodySha256`, must carry the lowercase
 *   hex SHA-256 of its body in `bodySha256`.
 * - `command` "" is a capture: `captureId`, `fileName`, `format` ("JPEG", "PNG" or "FILE"),
 *   `width`, `height`, `timestamp`, and the file as the body. Saved in the selected folder under
 *   the sanitised file name, or jalsalio_yyyyMMdd_HHmmss_fff with the format's extension, and
 *   " (2)", " (3)"… on a clash. Answers `captureId`, `savedPath`, `fileName`.
 * - Phone commands: "list-folders" (answers `folders`, `selectedFolder`), "select-folder"
 *   (`folderName`, "" for the main folder), "rename" (`savedPath`, `newFileName`; answers
 *   `savedPath`, `fileName`), "delete" (`savedPath`), "desktop-state", "stay-in-tray-on",
 *   "stay-in-tray-off", "show-window", "hide-window" (each answers `stayInTray` and
 *   `desktopWindowOpen`) and "quit" (answered before the window quits). Paths must lie under the
 *   storage path.
 * - Heartbeat datagram: JSON `deviceId`, `seq`, `timestamp`, `hmac` = lowercase hex HMAC-SHA256
 *   of "{deviceId}|{seq}|{timestamp}" keyed by HMAC-SHA256("continuity", UTF-8 pairing secret).
 *   Taken only when `seq` is above the last one taken; it updates the device's last-seen time.
 *   There is no answer.
 * - Discovery datagram: "JALSALIO_DISCOVER", answered with JSON `name`, `port`, `heartbeatPort`,
 *   `protocolVersion`.
 * - The QR payload is JSON `type` "jalsalio-pair", `name`, `addresses`, `port`, `pairingToken`,
 *   `expiresAt` (Unix ms) and `protocolVersion`.
 *
 * Storage: trusted and blocked devices as one JSON document protected with DPAPI (CurrentUser) in
 * %APPDATA%\JalsaLio\device-trust.dat (the plaintext device-trust.json beside it is read while the
 * .dat is absent and deleted once the .dat is written); one JSON file per saved capture in
 * %APPDATA%\JalsaLio Desktop\capture-metadata\.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using JalsaLio.Native.Models;

namespace JalsaLio.Native.Services;

public sealed class JalsaLioServer
{
    private const int DefaultPort = 47810;
    private const int MaxDevices = 6;
    private const int ProtocolVersion = 2;
    private const int MaxHeaderLength = 64 * 1024;
    private const long MaxBodyLength = 64L * 1024 * 1024;
    private const string DiscoveryRequest = "JALSALIO_DISCOVER";
    private static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Characters Windows refuses in a file name, refused on every platform so names stay portable.
    /// </summary>
    private static readonly char[] InvalidFileNameChars = [.. "<>:\"/\\|?*", .. Enumerable.Range(0, 32).Select(i => (char)i)];

    private static readonly string[] ServerCapabilities =
    [
        "Secure local capture receive",
        "Signed v2 headers",
        "Device trust",
        "Capture folders",
        "Rename and delete from phone",
        "Desktop control",
        "Heartbeat",
        "Discovery",
    ];

    private readonly object _lock = new();
    /// <summary>
    /// Held while a file name is picked and written, so two captures never take the same name.
    /// </summary>
    private readonly object _fileLock = new();
    private readonly int _port;
    private readonly Func<long> _nowMs;
    private readonly PairingRateLimiter _rateLimiter;
    private readonly Dictionary<string, DeviceTrust> _trusted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BlockedDeviceRecord> _blocked = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ContinuitySession> _sessions = new(StringComparer.Ordinal);
    private readonly List<ActiveClient> _clients = [];
    /// <summary>
    /// Newest first.
    /// </summary>
    private readonly List<SavedCapture> _captures = [];
    private string _storagePath;
    private string _selectedFolder = "";
    private string _pairingKey = "";
    private string _pairingToken = "";
    private long _pairingExpiresAt;
    private IReadOnlyList<string> _addresses = [];
    private LanTransportSummary? _networkSummary;
    private DateTimeOffset? _startedAt;
    private CancellationTokenSource? _cts;
    private TcpListener? _listener;
    private UdpClient? _discovery;
    private UdpClient? _heartbeat;
    private Task[] _loops = [];

    /// <summary>
    /// Loads the trust store and the saved-capture list and makes the first pairing code. Runs on a
    /// pool thread at startup, so it must stay free of WPF types.
    /// </summary>
    public JalsaLioServer(string storagePath, int? port, string captureSubfolder)
        : this(storagePath, port, captureSubfolder, () => DateTimeOffset.Now.ToUnixTimeMilliseconds())
    {
    }

    /// <summary>
    /// Takes the clock (Unix milliseconds) as a function, as PairingRateLimiter does, so pairing
    /// expiry, lock-outs and last-seen times can follow a supplied time.
    /// </summary>
    internal JalsaLioServer(string storagePath, int? port, string captureSubfolder, Func<long> nowMs)
    {
        _nowMs = nowMs;
        _rateLimiter = new PairingRateLimiter(nowMs);
        _port = port ?? DefaultPort;
        _storagePath = Path.GetFullPath(storagePath);
        LoadTrustStore();
        LoadCaptureMetadata();
        (_addresses, _networkSummary) = LanTransportInspector.InspectActiveInterfaces();
        RotatePairingKey();
        SelectCaptureSubfolder(captureSubfolder);
    }

    public event Action<ServerState>? StateChanged;
    public event Action<ActivityItem>? Activity;
    public event Action<CaptureReceived>? ImageReceived;
    public event Action<SavedCapture>? CaptureRenamed;
    public event Action<string, string>? CaptureDeleted;
    public event Action<DeviceSummary>? DevicePaired;

    /// <summary>
    /// Set by the window: reads, and changes, stay-in-tray and whether the window is open. Each
    /// setter returns the state after the change.
    /// </summary>
    public Func<DesktopRuntimeState>? DesktopRuntimeStateProvider { get; set; }
    public Func<bool, Task<DesktopRuntimeState>>? SetStayInTrayAsync { get; set; }
    public Func<bool, Task<DesktopRuntimeState>>? SetDesktopWindowOpenAsync { get; set; }
    public Action? QuitRequested { get; set; }

    private string TrustStorePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalsaLio", "device-trust.dat");

    public string LegacyTrustStorePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalsaLio", "device-trust.json");

    private static string CaptureMetadataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalsaLio Desktop", "capture-metadata");

    /// <summary>
    /// A snapshot of everything the window shows; works while stopped. The runtime state is asked
    /// of the window before the lock is taken.
    /// </summary>
    public ServerState GetState()
    {
        var runtime = GetRuntimeState();
        lock (_lock)
        {
            var connected = _clients.Select(client => client.DeviceId).ToHashSet(StringComparer.Ordinal);
            var devices = _trusted.Values
                .Select(trust => new DeviceSummary
                {
                    Id = trust.Id,
                    Name = trust.Name,
                    Connected = connected.Contains(trust.Id),
                    ImagesReceived = trust.ImagesReceived,
                    BytesReceived = trust.BytesReceived,
                    LastSeen = DateTimeOffset.FromUnixTimeMilliseconds(trust.LastSeen),
                    AuthMode = AuthModeOf(trust),
                    Fingerprint = trust.Fingerprint,
                })
                .Concat(_blocked.Values.Select(record => new DeviceSummary
                {
                    Id = record.Id,
                    Name = record.Name,
                    ImagesReceived = record.ImagesReceived,
                    BytesReceived = record.BytesReceived,
                    LastSeen = record.LastSeen,
                    IsBlocked = true,
                    AuthMode = record.AuthMode,
                    Fingerprint = record.Fingerprint,
                    BlockedAt = record.BlockedAt,
                    CanRestoreTrust = record.SuspendedTrust is not null,
                }))
                .ToList();

            return new ServerState
            {
                Running = _startedAt is not null,
                Port = _port,
                DiscoveryPort = _port + 1,
                HeartbeatPort = _port + 2,
                MaxDevices = MaxDevices,
                PairingExpiresAt = _pairingExpiresAt,
                ProtocolVersion = ProtocolVersion,
                PairingKey = _pairingKey,
                PairingToken = _pairingToken,
                StoragePath = _storagePath,
                SelectedFolder = _selectedFolder,
                StayInTray = runtime.StayInTray,
                DesktopWindowOpen = runtime.DesktopWindowOpen,
                NetworkSummary = _networkSummary,
                Capabilities = ServerCapabilities,
                Addresses = _addresses,
                Devices = devices,
                Stats = new ServerStats
                {
                    ImagesReceived = _captures.Count,
                    BytesReceived = _captures.Sum(capture => Math.Max(0L, capture.DataLength)),
                    ConnectedDevices = devices.Count(device => device.Connected),
                    TrustedDevices = _trusted.Count,
                    StartedAt = _startedAt,
                },
            };
        }
    }

    /// <summary>
    /// Opens the TCP listener and both UDP sockets; does nothing while already running. A port in
    /// use throws, and nothing stays open.
    /// </summary>
    public Task StartAsync()
    {
        lock (_lock)
        {
            if (_startedAt is not null)
            {
                return Task.CompletedTask;
            }

            var listener = new TcpListener(IPAddress.Any, _port);
            UdpClient? discovery = null;
            UdpClient heartbeat;
            try
            {
                listener.Start();
                discovery = new UdpClient(new IPEndPoint(IPAddress.Any, _port + 1));
                heartbeat = new UdpClient(new IPEndPoint(IPAddress.Any, _port + 2));
            }
            catch
            {
                listener.Stop();
                discovery?.Dispose();
                throw;
            }

            (_listener, _discovery, _heartbeat) = (listener, discovery, heartbeat);
            _cts = new CancellationTokenSource();
            _startedAt = DateTimeOffset.Now;
            (_addresses, _networkSummary) = LanTransportInspector.InspectActiveInterfaces();
            var token = _cts.Token;
            _loops =
            [
                Task.Run(() => AcceptLoopAsync(listener, token)),
                Task.Run(() => UdpLoopAsync(discovery, HandleDiscovery, token)),
                Task.Run(() => UdpLoopAsync(heartbeat, HandleHeartbeat, token)),
            ];
        }

        RaiseActivity("connection", LanTransportInspector.FormatStartupActivityMessage(_networkSummary!));
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes every socket and connection; the server can be started again afterwards.
    /// </summary>
    public async Task StopAsync()
    {
        Task[] loops;
        lock (_lock)
        {
            if (_cts is null)
            {
                return;
            }

            _cts.Cancel();
            _listener?.Stop();
            _discovery?.Dispose();
            _heartbeat?.Dispose();
            foreach (var client in _clients)
            {
                client.Client.Dispose();
            }

            _clients.Clear();
            loops = _loops;
            (_cts, _listener, _discovery, _heartbeat, _loops, _startedAt) = (null, null, null, null, [], null);
        }

        await Task.WhenAll(loops.Select(loop => loop.ContinueWith(_ => { }, TaskScheduler.Default)));
        RaiseActivity("connection", "Receiver stopped");
        RaiseStateChanged();
    }

    /// <summary>
    /// The QR text; the same string while the key, token and addresses stay the same.
    /// </summary>
    public string BuildPairingPayloadJson()
    {
        lock (_lock)
        {
            return new JsonObject
            {
                ["type"] = "jalsalio-pair",
                ["name"] = Environment.MachineName,
                ["addresses"] = new JsonArray([.. _addresses.Select(address => JsonValue.Create(address))]),
                ["port"] = _port,
                ["pairingToken"] = _pairingToken,
                ["expiresAt"] = _pairingExpiresAt,
                ["protocolVersion"] = ProtocolVersion,
            }.ToJsonString();
        }
    }

    /// <summary>
    /// Makes a new 6-digit code and QR token, valid for 10 minutes.
    /// </summary>
    public ServerState RotatePairingKey()
    {
        lock (_lock)
        {
            _pairingKey = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
            _pairingToken = JalsaLioCrypto.NewSecret(16);
            _pairingExpiresAt = _nowMs() + (long)PairingLifetime.TotalMilliseconds;
        }

        return GetState();
    }

    /// <summary>
    /// Points new captures, and the paths phones may name, at another storage folder. The
    /// selected subfolder name is kept.
    /// </summary>
    public ServerState SetStoragePath(string storagePath)
    {
        var fullPath = Path.GetFullPath(storagePath);
        lock (_lock)
        {
            _storagePath = fullPath;
        }

        return GetState();
    }

    /// <summary>
    /// Selects the folder, under the storage path, that new captures go to; "" is the storage path
    /// itself. A name that leads outside the storage path is ignored.
    /// </summary>
    public ServerState SelectCaptureSubfolder(string folderName)
    {
        lock (_lock)
        {
            if (TryResolveUnderStorage(folderName ?? "", out var fullPath))
            {
                var relative = Path.GetRelativePath(_storagePath, fullPath);
                _selectedFolder = relative == "." ? "" : relative;
            }
        }

        return GetState();
    }

    public IReadOnlyList<SavedCapture> ListSavedCaptures()
    {
        lock (_lock)
        {
            return [.. _captures];
        }
    }

    /// <summary>
    /// Renames the capture's file in its folder; a name without an extension keeps the old one.
    /// Returns the updated record, or null when the capture, its file or the name is unusable; a
    /// rename raises CaptureRenamed, as the phone's does.
    /// </summary>
    public SavedCapture? RenameSavedCapture(string captureId, string newName)
    {
        SavedCapture? record;
        lock (_lock)
        {
            record = _captures.FirstOrDefault(capture => capture.CaptureId == captureId);
        }

        var updated = record is null ? null : RenameCapture(record, newName);
        if (updated is not null)
        {
            CaptureRenamed?.Invoke(updated);
        }

        return updated;
    }

    /// <summary>
    /// Forgets every saved capture; the files themselves stay.
    /// </summary>
    public void ClearSavedCaptures()
    {
        lock (_lock)
        {
            _captures.Clear();
        }

        try
        {
            if (Directory.Exists(CaptureMetadataDirectory))
            {
                Directory.Delete(CaptureMetadataDirectory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            NativeAppLogger.Write("Capture metadata could not be cleared", ex);
        }
    }

    public byte[] LoadFile(string path) => File.ReadAllBytes(path);

    public ServerState RemoveTrustedDevice(string deviceId)
    {
        lock (_lock)
        {
            _trusted.Remove(deviceId);
            _sessions.Remove(deviceId);
            DisconnectUnderLock(deviceId);
            SaveTrustStore();
        }

        return GetState();
    }

    public ServerState RemoveBlockedDevice(string deviceId)
    {
        lock (_lock)
        {
            _blocked.Remove(deviceId);
            SaveTrustStore();
        }

        return GetState();
    }

    /// <summary>
    /// Moves a trusted device to the blocked list, keeping its trust aside so it can be restored.
    /// </summary>
    public ServerState BlockDevice(string deviceId)
    {
        lock (_lock)
        {
            if (_trusted.Remove(deviceId, out var trust))
            {
                _sessions.Remove(deviceId);
                _blocked[deviceId] = new BlockedDeviceRecord
                {
                    Id = trust.Id,
                    Name = trust.Name,
                    ImagesReceived = trust.ImagesReceived,
                    BytesReceived = trust.BytesReceived,
                    LastSeen = DateTimeOffset.FromUnixTimeMilliseconds(trust.LastSeen),
                    RemoteAddress = trust.RemoteAddress,
                    AuthMode = AuthModeOf(trust),
                    Fingerprint = trust.Fingerprint,
                    BlockedAt = DateTimeOffset.Now,
                    SuspendedTrust = trust,
                };
                DisconnectUnderLock(deviceId);
                SaveTrustStore();
            }
        }

        return GetState();
    }

    /// <summary>
    /// Clears the block. With reconnectTrusted the kept trust comes back, unless there is none or
    /// every trusted slot is taken, in which case the device stays blocked. Without it the phone
    /// must pair again.
    /// </summary>
    public ServerState UnblockDevice(string deviceId, bool reconnectTrusted)
    {
        lock (_lock)
        {
            if (_blocked.TryGetValue(deviceId, out var record))
            {
                if (!reconnectTrusted)
                {
                    _blocked.Remove(deviceId);
                }
                else if (record.SuspendedTrust is { } trust && _trusted.Count < MaxDevices)
                {
                    _blocked.Remove(deviceId);
                    _trusted[deviceId] = trust;
                    _sessions[deviceId] = NewSession(trust);
                }

                SaveTrustStore();
            }
        }

        return GetState();
    }

    /// <summary>
    /// Sends every connected device the current stay-in-tray and window state, without waiting.
    /// </summary>
    public void BroadcastDesktopSettings(string reason)
    {
        var runtime = GetRuntimeState();
        var message = new JsonObject
        {
            ["type"] = "desktop-settings",
            ["reason"] = reason,
            ["stayInTray"] = runtime.StayInTray,
            ["desktopWindowOpen"] = runtime.DesktopWindowOpen,
        };
        ActiveClient[] clients;
        lock (_lock)
        {
            clients = [.. _clients];
        }

        foreach (var client in clients)
        {
            _ = SendQuietlyAsync(client, message);
        }
    }

    /// <summary>
    /// With devices on record, writes the protected store when it is missing. True when the
    /// protected store exists afterwards.
    /// </summary>
    public bool EnsureTrustStorePersistedIfActive()
    {
        lock (_lock)
        {
            if ((_trusted.Count > 0 || _blocked.Count > 0) && !File.Exists(TrustStorePath))
            {
                SaveTrustStore();
            }
        }

        return File.Exists(TrustStorePath);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            _ = Task.Run(() => HandleConnectionAsync(client, token));
        }
    }

    /// <summary>
    /// Reads frames until the phone hangs up, the framing breaks or the server stops. The
    /// connection counts as the device's once a frame from it is accepted.
    /// </summary>
    private async Task HandleConnectionAsync(TcpClient client, CancellationToken token)
    {
        var remote = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";
        ActiveClient? active = null;
        using var registration = token.Register(client.Dispose);
        try
        {
            var stream = client.GetStream();
            while (await ReadFrameAsync(stream, token) is { } frame)
            {
                var (header, body) = frame;
                JsonObject reply;
                Action? after = null;
                var accepted = false;
                if (header.Command == "pair")
                {
                    (reply, after) = Pair(header, remote);
                    accepted = after is not null;
                }
                else if (Authenticate(header, body, remote) is { } error)
                {
                    reply = Error(error);
                }
                else
                {
                    accepted = true;
                    try
                    {
                        (reply, after) = await RunCommandAsync(header, body);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        reply = Error(ex.Message);
                    }
                }

                if (accepted && active is null)
                {
                    active = new ActiveClient { Client = client, DeviceId = header.DeviceId };
                    lock (_lock)
                    {
                        _clients.Add(active);
                    }

                    RaiseStateChanged();
                }

                await WriteFrameAsync(stream, active?.WriteLock, reply, token);
                after?.Invoke();
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or ObjectDisposedException or OperationCanceledException or SocketException)
        {
        }
        finally
        {
            client.Dispose();
            bool removed;
            lock (_lock)
            {
                removed = active is not null && _clients.Remove(active);
            }

            if (removed)
            {
                RaiseStateChanged();
            }
        }
    }

    private (JsonObject Reply, Action? After) Pair(CaptureHeader header, string remote)
    {
        if (_rateLimiter.IsLockedOut(remote, out var remainingMs))
        {
            return (Error($"Too many wrong codes; try again in {(remainingMs + 999) / 1000} s"), null);
        }

        DeviceTrust trust;
        lock (_lock)
        {
            var keyMatches = header.PairingKey.Length > 0 && JalsaLioCrypto.TextEquals(header.PairingKey.Trim(), _pairingKey);
            var tokenMatches = header.PairingToken.Length > 0 && JalsaLioCrypto.TextEquals(header.PairingToken.Trim(), _pairingToken);
            if (!keyMatches && !tokenMatches)
            {
                _rateLimiter.RegisterFailure(remote);
                return (Error("Wrong pairing code"), null);
            }

            _rateLimiter.RegisterSuccess(remote);
            var now = _nowMs();
            if (now > _pairingExpiresAt)
            {
                return (Error("Pairing code expired"), null);
            }

            if (string.IsNullOrWhiteSpace(header.DeviceId))
            {
                return (Error("Missing deviceId"), null);
            }

            if (_blocked.ContainsKey(header.DeviceId))
            {
                return (Error("Device is blocked"), null);
            }

            _trusted.TryGetValue(header.DeviceId, out var previous);
            if (previous is null && _trusted.Count >= MaxDevices)
            {
                return (Error($"All {MaxDevices} device slots are taken"), null);
            }

            var publicKey = JalsaLioCrypto.FingerprintPublicKey(header.DevicePublicKey).Length > 0 ? header.DevicePublicKey.Trim() : "";
            trust = new DeviceTrust
            {
                Id = header.DeviceId,
                Name = header.DeviceNameOrId(),
                RemoteAddress = remote,
                PairingSecret = JalsaLioCrypto.NewSecret(),
                SessionToken = JalsaLioCrypto.NewSecret(),
                DevicePublicKey = publicKey,
                ProtocolVersion = header.ProtocolVersion,
                FirstSeen = previous?.FirstSeen ?? now,
                LastSeen = now,
                TrustedAt = now,
                KeyUpdatedAt = publicKey.Length > 0 ? now : 0,
                ImagesReceived = previous?.ImagesReceived ?? 0,
                BytesReceived = previous?.BytesReceived ?? 0,
            };
            _trusted[trust.Id] = trust;
            _sessions[trust.Id] = NewSession(trust);
            SaveTrustStore();
        }

        var reply = Ok("Paired");
        reply["deviceId"] = trust.Id;
        reply["pairingSecret"] = trust.PairingSecret;
        reply["sessionToken"] = trust.SessionToken;
        reply["name"] = Environment.MachineName;
        reply["heartbeatPort"] = _port + 2;
        reply["protocolVersion"] = ProtocolVersion;
        return (reply, () =>
        {
            var summary = GetState().Devices.FirstOrDefault(device => device.Id == trust.Id && !device.IsBlocked);
            if (summary is not null)
            {
                DevicePaired?.Invoke(summary);
            }

            RaiseActivity("security", $"Linked {trust.Name} ({AuthModeOf(trust)})");
            RaiseStateChanged();
        });
    }

    /// <summary>
    /// Null when the frame comes from a trusted, unblocked device and carries valid proof;
    /// otherwise the reason it is refused.
    /// </summary>
    private string? Authenticate(CaptureHeader header, byte[] body, string remote)
    {
        lock (_lock)
        {
            if (_blocked.ContainsKey(header.DeviceId))
            {
                return "Device is blocked";
            }

            if (!_trusted.TryGetValue(header.DeviceId, out var trust))
            {
                return "Device is not paired";
            }

            if (trust.DevicePublicKey.Length > 0 && header.AuthVersion >= 2)
            {
                var signed = string.Create(
                    CultureInfo.InvariantCulture,
                    $"CPS1|{header.DeviceId}|{header.Command}|{header.CaptureId}|{header.FileName}|{header.Timestamp}|{header.DataLength}|{header.BodySha256}");
                if (!JalsaLioCrypto.VerifySignature(trust.DevicePublicKey, signed, header.HeaderSignature))
                {
                    return "Bad header signature";
                }
            }
            else if (!JalsaLioCrypto.TextEquals(header.SessionToken, trust.SessionToken))
            {
                return "Bad session token";
            }

            if ((body.Length > 0 || header.BodySha256.Length > 0)
                && !string.Equals(JalsaLioCrypto.Sha256Hex(body), header.BodySha256, StringComparison.OrdinalIgnoreCase))
            {
                return "Body does not match bodySha256";
            }

            var now = _nowMs();
            trust.LastSeen = now;
            trust.RemoteAddress = remote;
            if (trust.DevicePublicKey.Length == 0 && JalsaLioCrypto.FingerprintPublicKey(header.DevicePublicKey).Length > 0)
            {
                trust.DevicePublicKey = header.DevicePublicKey.Trim();
                trust.KeyUpdatedAt = now;
                SaveTrustStore();
            }

            return null;
        }
    }

    private async Task<(JsonObject Reply, Action? After)> RunCommandAsync(CaptureHeader header, byte[] body)
    {
        switch (header.Command)
        {
            case "":
                return SaveCapture(header, body);

            case "list-folders":
            {
                var reply = Ok("Folders");
                reply["folders"] = JsonSerializer.SerializeToNode(ListFolders(), ServerJsonContext.Default.ListCaptureSubfolder);
                reply["selectedFolder"] = GetState().SelectedFolder;
                return (reply, null);
            }

            case "select-folder":
            {
                lock (_lock)
                {
                    if (!TryResolveUnderStorage(header.FolderName, out _))
                    {
                        return (Error("Folder is outside the storage folder"), null);
                    }
                }

                var state = SelectCaptureSubfolder(header.FolderName);
                var reply = Ok("Folder selected");
                reply["selectedFolder"] = state.SelectedFolder;
                return (reply, () => StateChanged?.Invoke(state));
            }

            case "rename":
            {
                SavedCapture? record;
                lock (_lock)
                {
                    if (!TryResolveUnderStorage(header.SavedPath, out var fullPath))
                    {
                        return (Error("Path is outside the storage folder"), null);
                    }

                    record = _captures.FirstOrDefault(capture => PathEquals(capture.FilePath, fullPath));
                }

                var updated = record is null ? null : RenameCapture(record, header.NewFileName);
                if (updated is null)
                {
                    return (Error("Capture could not be renamed"), null);
                }

                var reply = Ok("Renamed");
                reply["savedPath"] = updated.FilePath;
                reply["fileName"] = updated.FileName;
                return (reply, () => CaptureRenamed?.Invoke(updated));
            }

            case "delete":
            {
                string fullPath;
                SavedCapture? record;
                lock (_lock)
                {
                    if (!TryResolveUnderStorage(header.SavedPath, out fullPath))
                    {
                        return (Error("Path is outside the storage folder"), null);
                    }

                    record = _captures.FirstOrDefault(capture => PathEquals(capture.FilePath, fullPath));
                }

                if (!File.Exists(fullPath))
                {
                    return (Error("File not found"), null);
                }

                File.Delete(fullPath);
                if (record is not null)
                {
                    lock (_lock)
                    {
                        _captures.Remove(record);
                    }

                    DeleteMetadata(record);
                }

                return (Ok("Deleted"), () => CaptureDeleted?.Invoke(record?.CaptureId ?? "", fullPath));
            }

            case "desktop-state":
                return (DesktopReply(GetRuntimeState()), null);

            case "stay-in-tray-on":
            case "stay-in-tray-off":
                return SetStayInTrayAsync is { } setStayInTray
                    ? (DesktopReply(await setStayInTray(header.Command == "stay-in-tray-on")), null)
                    : (Error("Desktop control is unavailable"), null);

            case "show-window":
            case "hide-window":
                return SetDesktopWindowOpenAsync is { } setWindowOpen
                    ? (DesktopReply(await setWindowOpen(header.Command == "show-window")), null)
                    : (Error("Desktop control is unavailable"), null);

            case "quit":
                return (Ok("Quitting"), () => QuitRequested?.Invoke());

            default:
                return (Error($"Unknown command '{header.Command}'"), null);
        }
    }

    /// <summary>
    /// Writes the body to the selected folder and records it; the record is listed before the
    /// events are raised.
    /// </summary>
    private (JsonObject Reply, Action? After) SaveCapture(CaptureHeader header, byte[] body)
    {
        var receivedAt = DateTimeOffset.Now;
        var format = header.Format.Trim().ToUpperInvariant() switch
        {
            "JPEG" or "JPG" => "JPEG",
            "PNG" => "PNG",
            _ => "FILE",
        };
        var extension = format switch { "JPEG" => ".jpg", "PNG" => ".png", _ => "" };
        var name = SanitizeFileName(header.FileName);
        if (name.Length == 0)
        {
            name = $"jalsalio_{receivedAt:yyyyMMdd_HHmmss_fff}";
        }

        if (Path.GetExtension(name).Length == 0)
        {
            name += extension;
        }

        string folder;
        string deviceName;
        lock (_lock)
        {
            folder = Path.Combine(_storagePath, _selectedFolder);
            deviceName = _trusted.TryGetValue(header.DeviceId, out var trust) ? trust.Name : header.DeviceNameOrId();
        }

        string path;
        lock (_fileLock)
        {
            Directory.CreateDirectory(folder);
            path = UniquePath(folder, name);
            File.WriteAllBytes(path, body);
        }

        var id = Guid.NewGuid().ToString("N");
        var saved = new SavedCapture(
            id,
            string.IsNullOrWhiteSpace(header.CaptureId) ? id : header.CaptureId,
            header.DeviceId,
            deviceName,
            Path.GetFileName(path),
            path,
            format,
            body.LongLength,
            receivedAt,
            header.Width,
            header.Height);
        WriteMetadata(saved);
        lock (_lock)
        {
            _captures.Insert(0, saved);
            if (_trusted.TryGetValue(header.DeviceId, out var trust))
            {
                trust.ImagesReceived++;
                trust.BytesReceived += body.LongLength;
                SaveTrustStore();
            }
        }

        var reply = Ok("Saved");
        reply["captureId"] = saved.CaptureId;
        reply["savedPath"] = saved.FilePath;
        reply["fileName"] = saved.FileName;
        var received = new CaptureReceived
        {
            CaptureId = saved.CaptureId,
            DeviceId = saved.DeviceId,
            DeviceName = saved.DeviceName,
            FileName = saved.FileName,
            FolderPath = folder,
            Format = format,
            Width = header.Width,
            Height = header.Height,
            DataLength = saved.DataLength,
            ReceivedAt = receivedAt,
            Pixels = body,
        };
        return (reply, () =>
        {
            ImageReceived?.Invoke(received);
            RaiseActivity("capture", $"Saved {saved.FileName} from {saved.DisplayDevice}");
            RaiseStateChanged();
        });
    }

    private SavedCapture? RenameCapture(SavedCapture record, string newName)
    {
        var name = SanitizeFileName(newName);
        if (name.Length == 0 || !File.Exists(record.FilePath))
        {
            return null;
        }

        if (Path.GetExtension(name).Length == 0)
        {
            name += Path.GetExtension(record.FilePath);
        }

        if (name == record.FileName)
        {
            return record;
        }

        SavedCapture updated;
        try
        {
            lock (_fileLock)
            {
                var target = UniquePath(Path.GetDirectoryName(record.FilePath)!, name);
                File.Move(record.FilePath, target);
                updated = record with { FileName = Path.GetFileName(target), FilePath = target };
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            NativeAppLogger.Write("Capture rename failed", ex);
            return null;
        }

        lock (_lock)
        {
            var index = _captures.FindIndex(capture => capture.Id == record.Id);
            if (index >= 0)
            {
                _captures[index] = updated;
            }
        }

        WriteMetadata(updated);
        return updated;
    }

    /// <summary>
    /// The main folder and each folder directly under it, with its file count and newest file.
    /// </summary>
    private List<CaptureSubfolder> ListFolders()
    {
        string root;
        lock (_lock)
        {
            root = _storagePath;
        }

        var folders = new List<string> { root };
        if (Directory.Exists(root))
        {
            folders.AddRange(Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase));
        }

        return folders.Select(folder =>
        {
            var files = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles() : [];
            var last = files.MaxBy(file => file.LastWriteTimeUtc);
            var isMain = folder == root;
            var name = isMain ? "" : Path.GetFileName(folder);
            return new CaptureSubfolder(
                name,
                isMain ? "Main folder" : name,
                folder,
                isMain,
                files.Length,
                last?.Name,
                last?.FullName,
                last is null ? null : new DateTimeOffset(last.LastWriteTime));
        }).ToList();
    }

    private async Task UdpLoopAsync(UdpClient udp, Func<UdpReceiveResult, byte[]?> handle, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var datagram = await udp.ReceiveAsync(token);
                if (handle(datagram) is { } answer)
                {
                    await udp.SendAsync(answer, datagram.RemoteEndPoint, token);
                }
            }
            catch (SocketException) when (!token.IsCancellationRequested)
            {
                // Windows reports an unreachable earlier sender on the next receive; keep going.
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }
        }
    }

    private byte[]? HandleDiscovery(UdpReceiveResult datagram)
    {
        if (Encoding.UTF8.GetString(datagram.Buffer).Trim() != DiscoveryRequest)
        {
            return null;
        }

        return Encoding.UTF8.GetBytes(new JsonObject
        {
            ["name"] = Environment.MachineName,
            ["port"] = _port,
            ["heartbeatPort"] = _port + 2,
            ["protocolVersion"] = ProtocolVersion,
        }.ToJsonString());
    }

    private byte[]? HandleHeartbeat(UdpReceiveResult datagram)
    {
        try
        {
            using var document = JsonDocument.Parse(datagram.Buffer);
            var root = document.RootElement;
            var deviceId = root.GetPropertyOrDefault("deviceId").GetString() ?? "";
            var sequence = root.GetPropertyOrDefault("seq").GetUInt32();
            var timestamp = root.GetPropertyOrDefault("timestamp").GetInt64();
            var hmac = root.GetPropertyOrDefault("hmac").GetString() ?? "";
            lock (_lock)
            {
                if (_sessions.TryGetValue(deviceId, out var session)
                    && sequence > session.LastSequence
                    && JalsaLioCrypto.TextEquals(hmac.ToLowerInvariant(), JalsaLioCrypto.HmacSha256Hex(session.HmacKey, $"{deviceId}|{sequence}|{timestamp}"))
                    && _trusted.TryGetValue(deviceId, out var trust))
                {
                    session.LastSequence = sequence;
                    trust.LastSeen = _nowMs();
                    session.LastSeen = DateTimeOffset.FromUnixTimeMilliseconds(trust.LastSeen);
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
        }

        return null;
    }

    private static async Task<(CaptureHeader Header, byte[] Body)?> ReadFrameAsync(Stream stream, CancellationToken token)
    {
        var prefix = new byte[8];
        var read = await stream.ReadAtLeastAsync(prefix, prefix.Length, throwOnEndOfStream: false, token);
        if (read == 0)
        {
            return null;
        }

        if (read < prefix.Length || !prefix.AsSpan(0, 4).SequenceEqual("CPS1"u8))
        {
            throw new InvalidDataException("Not a CPS1 frame");
        }

        var headerLength = BinaryPrimitives.ReadInt32BigEndian(prefix.AsSpan(4));
        if (headerLength is <= 0 or > MaxHeaderLength)
        {
            throw new InvalidDataException("Bad header length");
        }

        var headerBytes = new byte[headerLength];
        await stream.ReadExactlyAsync(headerBytes, token);
        var header = JsonSerializer.Deserialize(headerBytes, ServerJsonContext.Default.CaptureHeader)
            ?? throw new InvalidDataException("Empty header");
        if (header.DataLength is < 0 or > MaxBodyLength)
        {
            throw new InvalidDataException("Bad body length");
        }

        var body = new byte[header.DataLength];
        await stream.ReadExactlyAsync(body, token);
        return (header, body);
    }

    private static async Task WriteFrameAsync(Stream stream, SemaphoreSlim? writeLock, JsonObject header, CancellationToken token)
    {
        var json = Encoding.UTF8.GetBytes(header.ToJsonString());
        var frame = new byte[8 + json.Length];
        "CPS1"u8.CopyTo(frame);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), json.Length);
        json.CopyTo(frame, 8);
        if (writeLock is not null)
        {
            await writeLock.WaitAsync(token);
        }

        try
        {
            await stream.WriteAsync(frame, token);
        }
        finally
        {
            writeLock?.Release();
        }
    }

    private static async Task SendQuietlyAsync(ActiveClient client, JsonObject message)
    {
        try
        {
            await WriteFrameAsync(client.Client.GetStream(), client.WriteLock, message, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or SocketException)
        {
        }
    }

    private void LoadTrustStore()
    {
        try
        {
            byte[]? json = File.Exists(TrustStorePath)
                ? ProtectedData.Unprotect(File.ReadAllBytes(TrustStorePath), null, DataProtectionScope.CurrentUser)
                : File.Exists(LegacyTrustStorePath) ? File.ReadAllBytes(LegacyTrustStorePath) : null;
            if (json is null || JsonSerializer.Deserialize(json, ServerJsonContext.Default.TrustStoreDocument) is not { } document)
            {
                return;
            }

            foreach (var trust in document.Trusted)
            {
                _trusted[trust.Id] = trust;
                _sessions[trust.Id] = NewSession(trust);
            }

            foreach (var record in document.Blocked)
            {
                _blocked[record.Id] = record;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or CryptographicException or PlatformNotSupportedException)
        {
            NativeAppLogger.Write("Device trust store could not be read", ex);
        }
    }

    /// <summary>
    /// Called under the lock. Where DPAPI is missing the write fails, is logged and the devices
    /// stay in memory.
    /// </summary>
    private void SaveTrustStore()
    {
        try
        {
            var document = new TrustStoreDocument { Trusted = [.. _trusted.Values], Blocked = [.. _blocked.Values] };
            var json = JsonSerializer.SerializeToUtf8Bytes(document, ServerJsonContext.Default.TrustStoreDocument);
            var protectedJson = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(TrustStorePath)!);
            File.WriteAllBytes(TrustStorePath, protectedJson);
            File.Delete(LegacyTrustStorePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
        {
            NativeAppLogger.Write("Device trust store could not be written", ex);
        }
    }

    private void LoadCaptureMetadata()
    {
        if (!Directory.Exists(CaptureMetadataDirectory))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(CaptureMetadataDirectory, "*.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize(File.ReadAllBytes(file), ServerJsonContext.Default.SavedCapture) is { } capture)
                {
                    _captures.Add(capture);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                NativeAppLogger.Write("Capture metadata could not be read: " + file, ex);
            }
        }

        _captures.Sort((left, right) => right.ReceivedAt.CompareTo(left.ReceivedAt));
    }

    private static void WriteMetadata(SavedCapture capture)
    {
        try
        {
            Directory.CreateDirectory(CaptureMetadataDirectory);
            File.WriteAllBytes(
                Path.Combine(CaptureMetadataDirectory, capture.Id + ".json"),
                JsonSerializer.SerializeToUtf8Bytes(capture, ServerJsonContext.Default.SavedCapture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            NativeAppLogger.Write("Capture metadata could not be written", ex);
        }
    }

    private static void DeleteMetadata(SavedCapture capture)
    {
        try
        {
            File.Delete(Path.Combine(CaptureMetadataDirectory, capture.Id + ".json"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            NativeAppLogger.Write("Capture metadata could not be deleted", ex);
        }
    }

    /// <summary>
    /// Called under the lock. Resolves a path a phone or the settings name, relative to the
    /// storage path or absolute; false when it leads outside the storage path.
    /// </summary>
    private bool TryResolveUnderStorage(string path, out string fullPath)
    {
        fullPath = Path.GetFullPath(Path.Combine(_storagePath, path));
        var root = Path.TrimEndingDirectorySeparator(_storagePath);
        return PathEquals(fullPath, root)
            || fullPath.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool PathEquals(string left, string right) =>
        string.Equals(Path.TrimEndingDirectorySeparator(left), Path.TrimEndingDirectorySeparator(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps the last path segment, drops characters Windows refuses, and trims spaces and dots.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var last = (name ?? "").Replace('\\', '/').Split('/')[^1];
        return string.Concat(last.Where(c => !InvalidFileNameChars.Contains(c))).Trim().Trim('.').Trim();
    }

    /// <summary>
    /// The name itself when free, else "name (2).ext", "name (3).ext"…
    /// </summary>
    private static string UniquePath(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        for (var n = 2; File.Exists(path) || Directory.Exists(path); n++)
        {
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        }

        return path;
    }

    /// <summary>
    /// Called under the lock.
    /// </summary>
    private void DisconnectUnderLock(string deviceId)
    {
        foreach (var client in _clients.Where(client => client.DeviceId == deviceId))
        {
            client.Client.Dispose();
        }
    }

    private static ContinuitySession NewSession(DeviceTrust trust) => new()
    {
        DeviceId = trust.Id,
        Name = trust.Name,
        HmacKey = JalsaLioCrypto.DeriveContinuityKey(trust.PairingSecret),
    };

    private static string AuthModeOf(DeviceTrust trust) =>
        trust.DevicePublicKey.Length > 0 ? "signed-v2" : "pairing-secret";

    private DesktopRuntimeState GetRuntimeState() =>
        DesktopRuntimeStateProvider?.Invoke() ?? new DesktopRuntimeState(false, true);

    private static JsonObject DesktopReply(DesktopRuntimeState state)
    {
        var reply = Ok("Desktop state");
        reply["stayInTray"] = state.StayInTray;
        reply["desktopWindowOpen"] = state.DesktopWindowOpen;
        return reply;
    }

    private static JsonObject Ok(string message) => new() { ["status"] = "ok", ["message"] = message };

    private static JsonObject Error(string message) => new() { ["status"] = "error", ["message"] = message };

    private void RaiseStateChanged() => StateChanged?.Invoke(GetState());

    private void RaiseActivity(string type, string message) =>
        Activity?.Invoke(new ActivityItem(Guid.NewGuid().ToString("N"), type, message, DateTimeOffset.Now));
}

/// <summary>
/// The trust store's one JSON document.
/// </summary>
internal sealed class TrustStoreDocument
{
    public List<DeviceTrust> Trusted { get; set; } = [];
    public List<BlockedDeviceRecord> Blocked { get; set; } = [];
}

/// <summary>
/// Source-generated, so SavedCapture's WPF Thumbnail type is never resolved at run time.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(CaptureHeader))]
[JsonSerializable(typeof(SavedCapture))]
[JsonSerializable(typeof(TrustStoreDocument))]
[JsonSerializable(typeof(List<CaptureSubfolder>))]
internal sealed partial class ServerJsonContext : JsonSerializerContext;
