/*
 * The receiver over real sockets on 127.0.0.1: each test starts a JalsaLioServer on its class's
 * free port with a fresh storage folder in the sandbox and a clock it can move, and plays the phone
 * with the stand-in's PhoneClient (stubs/PhoneStandIn). The saved-capture list lives in the
 * sandbox's app data, so it holds the captures of earlier tests too.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using JalsaLio.Native.Models;
using JalsaLio.Native.Services;
using PhoneStandIn;

namespace JalsaLio.Tests;

/// <summary>
/// The receiver's jobs over real sockets on 127.0.0.1, driven by the phone
/// stand-in's client.
/// </summary>
public class ReceiverJobTests(ReceiverPort port) : IClassFixture<ReceiverPort>
{
    /// <summary>
    /// Pairs one phone by the six-character code and another by the QR token, then checks that both
    /// become trusted devices.
    /// </summary>
    [Fact]
    public async Task PhonePairsWithTheCodeAndWithTheQrToken()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        var paired = new TaskCompletionSource<DeviceSummary>();
        // DevicePaired fires for both phones; TrySetResult keeps only the first, which is by-code
        // because the pairings are awaited in turn.
        receiver.Server.DevicePaired += device => paired.TrySetResult(device);
        // The QR token is read from the pairingToken field of the payload JSON the receiver
        // builds.
        var token = (string)JsonNode.Parse(receiver.Server.BuildPairingPayloadJson())!["pairingToken"]!;

        using var byCode = receiver.Phone("by-code");
        using var byQr = receiver.Phone("by-qr");
        // sendKey false pairs on a session token alone, without an ECDsa key.
        var codeReply = await byCode.PairAsync(receiver.Server.GetState().PairingKey, null, sendKey: false);
        var qrReply = await byQr.PairAsync(null, token, sendKey: false);

        Assert.True(PhoneClient.IsOk(codeReply));
        Assert.True(PhoneClient.IsOk(qrReply));
        Assert.Equal("by-code", (await paired.Task.WaitAsync(Receiver.Timeout)).Id);
        // The QR-paired phone's session token must be accepted on a later command.
        Assert.True(PhoneClient.IsOk(await byQr.SendAsync("desktop-state")));
        // Sorted, because the order of the device list is not part of the check.
        Assert.Equal(["by-code", "by-qr"], receiver.Server.GetState().Devices.Select(device => device.Id).Order());
    }

    [Fact]
    public async Task CaptureIsSavedListedFirstAndAnnounced()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("camera", withKey: true);
        // The list is read inside the handler, so the test proves the new capture already heads
        // the list when ImageReceived fires.
        var announced = new TaskCompletionSource<(CaptureReceived Capture, SavedCapture? First)>();
        receiver.Server.ImageReceived += capture => announced.TrySetResult((capture, receiver.Server.ListSavedCaptures().FirstOrDefault()));
        byte[] pixels = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

        // An empty command with a body and header is a capture frame.
        var reply = await phone.SendAsync("", pixels, Receiver.Capture("cap-1", "shot.png", "PNG"));

        Assert.True(PhoneClient.IsOk(reply), reply.ToJsonString());
        var savedPath = (string)reply["savedPath"]!;
        // The header's file name is kept as-is in the storage root.
        Assert.Equal(Path.Combine(receiver.Storage, "shot.png"), savedPath);
        Assert.Equal(pixels, File.ReadAllBytes(savedPath));
        var (capture, first) = await announced.Task.WaitAsync(Receiver.Timeout);
        Assert.Equal("cap-1", capture.CaptureId);
        Assert.Equal(pixels, capture.Pixels);
        Assert.Equal(savedPath, first?.FilePath);
        var state = receiver.Server.GetState();
        // Compared with the list's count rather than 1, so the counter must match the list it is
        // built from.
        Assert.Equal(receiver.Server.ListSavedCaptures().Count, state.Stats.ImagesReceived);
        // Pairing with a key makes the device authenticate by signed headers.
        Assert.Equal("signed-v2", state.Devices.Single().AuthMode);
    }

    [Fact]
    public async Task DeviceIsBlockedUnblockedAndRemoved()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("tablet");

        // Blocking keeps the device listed and marks it as one whose trust can be restored.
        var blocked = receiver.Server.BlockDevice("tablet").Devices.Single();
        Assert.True(blocked.IsBlocked && blocked.CanRestoreTrust);

        // reconnectTrusted true brings the device back trusted, so its old session token still
        // works.
        var restored = receiver.Server.UnblockDevice("tablet", reconnectTrusted: true);
        Assert.False(restored.Devices.Single().IsBlocked);
        Assert.True(await receiver.AcceptsAsync(phone));

        receiver.Server.BlockDevice("tablet");
        // Unblocking without reconnecting drops the device entirely, and its old token is refused
        // until it pairs again.
        Assert.Empty(receiver.Server.UnblockDevice("tablet", reconnectTrusted: false).Devices);
        Assert.False(await receiver.AcceptsAsync(phone));
        using var repaired = await receiver.PairAsync("tablet");

        // Removing a trusted device also ends its token; removing a blocked one empties the list
        // too.
        Assert.Empty(receiver.Server.RemoveTrustedDevice("tablet").Devices);
        Assert.False(await receiver.AcceptsAsync(repaired));
        using var again = await receiver.PairAsync("tablet");
        receiver.Server.BlockDevice("tablet");
        Assert.Empty(receiver.Server.RemoveBlockedDevice("tablet").Devices);
    }

    [Fact]
    public async Task PhoneRenamesAndDeletesACapture()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("phone");
        var renamed = new TaskCompletionSource<SavedCapture>();
        var deleted = new TaskCompletionSource<(string CaptureId, string Path)>();
        receiver.Server.CaptureRenamed += capture => renamed.TrySetResult(capture);
        receiver.Server.CaptureDeleted += (captureId, path) => deleted.TrySetResult((captureId, path));
        // The capture is sent first; its savedPath is what the phone names when renaming and
        // deleting.
        var savedPath = (string)(await phone.SendAsync("", [1, 2, 3], Receiver.Capture("cap-9", "a.png", "PNG")))["savedPath"]!;

        // newFileName has no extension; the receiver keeps the original .png.
        var renameReply = await phone.SendAsync("rename", fields: new() { ["savedPath"] = savedPath, ["newFileName"] = "claim-7" });

        var newPath = Path.Combine(receiver.Storage, "claim-7.png");
        Assert.Equal(newPath, (string?)renameReply["savedPath"]);
        Assert.False(File.Exists(savedPath));
        Assert.True(File.Exists(newPath));
        Assert.Equal(newPath, (await renamed.Task.WaitAsync(Receiver.Timeout)).FilePath);
        // The renamed capture stays at the head of the saved list.
        Assert.Equal(newPath, receiver.Server.ListSavedCaptures().First().FilePath);

        var deleteReply = await phone.SendAsync("delete", fields: new() { ["savedPath"] = newPath });

        Assert.True(PhoneClient.IsOk(deleteReply));
        Assert.False(File.Exists(newPath));
        // CaptureDeleted reports both the capture id and the path that was removed.
        Assert.Equal(("cap-9", newPath), await deleted.Task.WaitAsync(Receiver.Timeout));
        Assert.DoesNotContain(receiver.Server.ListSavedCaptures(), capture => capture.FilePath == newPath);
    }

    [Fact]
    public async Task ClaimNumberRenameFromTheDesktopIsAnnounced()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("phone");
        var renamed = new TaskCompletionSource<SavedCapture>();
        receiver.Server.CaptureRenamed += capture => renamed.TrySetResult(capture);
        // A unique id, because the saved list outlives each test and RenameSavedCapture looks
        // captures up by id.
        var captureId = "cap-" + Guid.NewGuid().ToString("N");
        await phone.SendAsync("", [1, 2, 3], Receiver.Capture(captureId, "shot.png", "PNG"));

        // The desktop renames by capture id, not by path, and the claim number becomes the file
        // name.
        var updated = receiver.Server.RenameSavedCapture(captureId, "10985-03-20030800");

        var newPath = Path.Combine(receiver.Storage, "10985-03-20030800.png");
        Assert.Equal(newPath, updated?.FilePath);
        Assert.True(File.Exists(newPath));
        Assert.Equal(newPath, (await renamed.Task.WaitAsync(Receiver.Timeout)).FilePath);
    }

    [Fact]
    public async Task DesktopCommandsReachTheWindowAndSettingsAreBroadcast()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        // The local flag stands in for the window's state: the provider reads it, and the setter
        // changes it through the assignment inside the constructor call.
        var stayInTray = false;
        var quit = new TaskCompletionSource();
        receiver.Server.DesktopRuntimeStateProvider = () => new DesktopRuntimeState(stayInTray, true);
        receiver.Server.SetStayInTrayAsync = enabled => Task.FromResult(new DesktopRuntimeState(stayInTray = enabled, true));
        receiver.Server.QuitRequested = () => quit.TrySetResult();
        using var phone = await receiver.PairAsync("remote");

        var trayReply = await phone.SendAsync("stay-in-tray-on");
        // Pushed unasked to connected phones; the client keeps such frames in Notices apart from
        // replies.
        receiver.Server.BroadcastDesktopSettings("stay-in-tray-changed");
        var stateReply = await phone.SendAsync("desktop-state");
        var quitReply = await phone.SendAsync("quit");

        Assert.True(stayInTray);
        Assert.True((bool)trayReply["stayInTray"]!);
        Assert.True((bool)stateReply["stayInTray"]!);
        // Exactly one notice, so the command replies were not also broadcast as notices.
        var notice = Assert.Single(phone.Notices);
        Assert.Equal("desktop-settings", (string?)notice["type"]);
        Assert.True((bool)notice["stayInTray"]!);
        Assert.True(PhoneClient.IsOk(quitReply));
        // The quit reply arrives and the QuitRequested callback runs.
        await quit.Task.WaitAsync(Receiver.Timeout);
    }

    [Fact]
    public async Task HeartbeatAndDiscoveryAreAnswered()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("pinger");

        var discovered = await PhoneClient.DiscoverAsync("127.0.0.1", port.Port, Receiver.Timeout);
        // The clock moves 5 seconds, so a matching last-seen time can only come from the
        // heartbeat.
        receiver.Now += 5_000;
        await phone.SendHeartbeatAsync(1);

        Assert.Equal(port.Port, (int?)discovered?["port"]);
        // Discovery lies on the port after the TCP port and heartbeats on the one after that, the
        // two UDP ports ReceiverPort checks.
        Assert.Equal(port.Port + 2, (int?)discovered?["heartbeatPort"]);
        // Heartbeats are UDP with no reply, so the test polls until the receiver has handled one.
        await Receiver.UntilAsync(() => receiver.LastSeen("pinger") == receiver.Now);
    }

    [Fact]
    public async Task ReceiverRestartsAfterStop()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("phone");

        await receiver.Server.StopAsync();
        var stopped = receiver.Server.GetState();
        using var probe = new TcpClient();
        // With the receiver stopped, nothing listens on the port, so the connect fails.
        await Assert.ThrowsAnyAsync<SocketException>(() => probe.ConnectAsync(IPAddress.Loopback, port.Port));
        await receiver.Server.StartAsync();

        Assert.False(stopped.Running);
        // The state taken while stopped has no start time; the restart sets a new one.
        Assert.Null(stopped.Stats.StartedAt);
        Assert.True(receiver.Server.GetState().Running);
        // The pairing survives a stop and start.
        Assert.True(await receiver.AcceptsAsync(phone));
    }
}

/// <summary>
/// The rules the receiver's jobs rest on: pairing limits, authentication, replay, paths, names.
/// </summary>
public class ReceiverRuleTests(ReceiverPort port) : IClassFixture<ReceiverPort>
{
    [Fact]
    public async Task WrongCodesLockTheAddressOutForAWhile()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = receiver.Phone("guesser");
        var code = receiver.Server.GetState().PairingKey;
        // Any code that differs from the real one.
        var wrong = code == "000000" ? "000001" : "000000";

        // Five wrong codes in a row from the same address.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            Assert.False(PhoneClient.IsOk(await phone.PairAsync(wrong, null, sendKey: false)));
        }

        // After five failures even the right code is refused, with a "Too many" message.
        var locked = await phone.PairAsync(code, null, sendKey: false);
        // 31 seconds later on the receiver's clock, the right code works again.
        receiver.Now += 31_000;
        var later = await phone.PairAsync(code, null, sendKey: false);

        Assert.StartsWith("Too many", (string?)locked["message"]);
        Assert.True(PhoneClient.IsOk(later));
    }

    [Fact]
    public async Task ExpiredCodeIsRefusedUntilANewOneIsMade()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = receiver.Phone("late");
        // Eleven minutes on the clock puts the current code past its lifetime.
        receiver.Now += 11 * 60_000;

        var expired = await phone.PairAsync(receiver.Server.GetState().PairingKey, null, sendKey: false);
        // RotatePairingKey makes a new code that is valid at once.
        var fresh = await phone.PairAsync(receiver.Server.RotatePairingKey().PairingKey, null, sendKey: false);

        Assert.Equal("Pairing code expired", (string?)expired["message"]);
        Assert.True(PhoneClient.IsOk(fresh));
    }

    [Fact]
    public async Task SeventhDeviceIsRefused()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        for (var index = 1; index <= 6; index++)
        {
            // Each client is disposed at the end of its pass, but its trust stays on the receiver.
            using var _ = await receiver.PairAsync("phone-" + index);
        }

        using var seventh = receiver.Phone("phone-7");
        var reply = await seventh.PairAsync(receiver.Server.GetState().PairingKey, null, sendKey: false);

        Assert.False(PhoneClient.IsOk(reply));
        // Six trusted devices remain and the seventh pairing fails.
        Assert.Equal(6, receiver.Server.GetState().Stats.TrustedDevices);
    }

    [Fact]
    public async Task BlockedDeviceIsRefused()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("lost");
        receiver.Server.BlockDevice("lost");

        using var again = receiver.Phone("lost");
        // The new client reuses the blocked device's old session token, so both pairing and a
        // capture are tried as that device.
        again.SessionToken = phone.SessionToken;
        var pair = await again.PairAsync(receiver.Server.GetState().PairingKey, null, sendKey: false);
        var capture = await again.SendAsync("", [1], Receiver.Capture("x", "x.png", "PNG"));

        Assert.Equal("Device is blocked", (string?)pair["message"]);
        Assert.Equal("Device is blocked", (string?)capture["message"]);
        // The storage folder is never created, so no file was written.
        Assert.False(Directory.Exists(receiver.Storage));
    }

    [Fact]
    public async Task ForgedFramesAreRefusedAndSaveNothing()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var tokenPhone = await receiver.PairAsync("token-phone");
        using var signedPhone = await receiver.PairAsync("signed-phone", withKey: true);
        var withBadToken = Receiver.Capture("x", "x.png", "PNG");
        // The header carries a wrong session token.
        withBadToken["sessionToken"] = "guess";
        var withOtherHash = Receiver.Capture("x", "x.png", "PNG");
        // bodySha256 is the hash of a different body, so the sent bytes do not match it.
        withOtherHash["bodySha256"] = Convert.ToHexStringLower(SHA256.HashData(new byte[] { 9 }));

        var badToken = await tokenPhone.SendAsync("", [1, 2], withBadToken);
        var badHash = await tokenPhone.SendAsync("", [1, 2], withOtherHash);
        // A fresh key after pairing signs with a key the receiver never saw.
        signedPhone.Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var badSignature = await signedPhone.SendAsync("", [1, 2], Receiver.Capture("x", "x.png", "PNG"));

        Assert.Equal("Bad session token", (string?)badToken["message"]);
        Assert.Equal("Body does not match bodySha256", (string?)badHash["message"]);
        Assert.Equal("Bad header signature", (string?)badSignature["message"]);
        Assert.False(Directory.Exists(receiver.Storage));
        // None of the three refused frames reached the saved list.
        Assert.DoesNotContain(receiver.Server.ListSavedCaptures(), capture => capture.FilePath.StartsWith(receiver.Storage));
    }

    [Fact]
    public async Task ReplayedHeartbeatSequenceIsIgnored()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("phone");
        // A second device whose heartbeat marks the moment the earlier datagrams were handled.
        using var marker = await receiver.PairAsync("marker");
        receiver.Now += 1_000;
        // Sequence 5 is taken, and last-seen moves to the current clock.
        await phone.SendHeartbeatAsync(5);
        await Receiver.UntilAsync(() => receiver.LastSeen("phone") == receiver.Now);
        var accepted = receiver.Now;

        receiver.Now += 1_000;
        // Repeating 5 and then sending the lower 4 are both ignored, so sequences must rise.
        await phone.SendHeartbeatAsync(5);
        await phone.SendHeartbeatAsync(4);
        await marker.SendHeartbeatAsync(1);
        // Datagrams are handled in arrival order, so once the marker's is taken the replays were seen.
        await Receiver.UntilAsync(() => receiver.LastSeen("marker") == receiver.Now);

        // The phone's last-seen stays at the time of the first accepted heartbeat.
        Assert.Equal(accepted, receiver.LastSeen("phone"));
    }

    [Fact]
    public async Task PhonePathsOutsideTheStorageFolderAreRefused()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("phone");
        // A real file outside the storage folder, which must survive.
        var outside = Path.Combine(TestSandbox.Root, "outside-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(outside, [1]);

        var delete = await phone.SendAsync("delete", fields: new() { ["savedPath"] = outside });
        // The ".." segment resolves to the parent of the storage folder.
        var rename = await phone.SendAsync("rename", fields: new() { ["savedPath"] = Path.Combine(receiver.Storage, "..", Path.GetFileName(outside)), ["newFileName"] = "moved" });
        // A folder name that climbs out of the storage folder.
        var select = await phone.SendAsync("select-folder", fields: new() { ["folderName"] = "../elsewhere" });

        Assert.All([delete, rename, select], reply => Assert.Contains("outside the storage folder", (string?)reply["message"]));
        Assert.True(File.Exists(outside));
        // The selected folder stays empty, so the refused select changed nothing.
        Assert.Equal("", receiver.Server.GetState().SelectedFolder);
    }

    [Fact]
    public void StorageFolderAtADriveRootTakesItsSubfolders()
    {
        var root = Path.GetPathRoot(TestSandbox.Root)!;
        // The receiver is built but not started. With storage at a drive root, the requested
        // subfolder is kept as the selected folder.
        var server = new JalsaLioServer(root, port.Port, "captures");

        Assert.Equal("captures", server.GetState().SelectedFolder);
    }

    [Fact]
    public async Task CaptureCountersFollowTheSavedListAfterADeleteAndARestart()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("phone");
        // An empty capture id is accepted.
        await phone.SendAsync("", [1, 2, 3], Receiver.Capture("", "kept.png", "PNG"));
        var deleted = (string)(await phone.SendAsync("", [4, 5], Receiver.Capture("", "gone.png", "PNG")))["savedPath"]!;
        await phone.SendAsync("delete", fields: new() { ["savedPath"] = deleted });

        // A new receiver on the same storage, never started, must derive its counters from the
        // saved list.
        var restarted = new JalsaLioServer(receiver.Storage, port.Port, "");

        foreach (var server in new[] { receiver.Server, restarted })
        {
            var saved = server.ListSavedCaptures();
            var stats = server.GetState().Stats;
            Assert.Equal(saved.Count, stats.ImagesReceived);
            // Lengths below zero count as zero in the byte total.
            Assert.Equal(saved.Sum(capture => Math.Max(0L, capture.DataLength)), stats.BytesReceived);
        }
    }

    [Fact]
    public async Task CaptureNamesAreSanitisedGeneratedAndNumberedOnClash()
    {
        await using var receiver = await Receiver.StartAsync(port.Port);
        using var phone = await receiver.PairAsync("phone");

        var names = new List<string>();
        // The same name twice, a name that tries to climb out of the folder, and an empty name
        // with JPEG format.
        foreach (var (fileName, format) in new[] { ("shot.png", "PNG"), ("shot.png", "PNG"), ("../shot.png", "PNG"), ("", "JPEG") })
        {
            names.Add((string)(await phone.SendAsync("", [7], Receiver.Capture("", fileName, format)))["fileName"]!);
        }

        // A clash gets " (2)" and then " (3)"; "../shot.png" is cut down to shot.png and then
        // numbered.
        Assert.Equal(["shot.png", "shot (2).png", "shot (3).png"], names.Take(3));
        // An empty name gets a generated one of fixed-width digit groups, and the extension comes
        // from the format.
        Assert.Matches(@"^jalsalio_\d{8}_\d{6}_\d{3}\.jpg$", names[3]);
        Assert.All(names, name => Assert.True(File.Exists(Path.Combine(receiver.Storage, name))));
    }
}

/// <summary>
/// A free TCP port whose two UDP neighbours (discovery, heartbeat) are free too; one per test class.
/// </summary>
public sealed class ReceiverPort
{
    /// <summary>
    /// Chosen once per fixture, so every test in a class uses the same port and must stop its
    /// receiver before the next test.
    /// </summary>
    public int Port { get; } = FindFreePort();

    private static int FindFreePort()
    {
        while (true)
        {
            // Port 0 lets the system choose a free TCP port; the probe is stopped at once to
            // release it.
            using var probe = new TcpListener(IPAddress.Any, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            try
            {
                // Both UDP neighbours are bound and released at the end of the using block; if
                // either is taken, the loop tries a new port.
                using var discovery = new UdpClient(port + 1);
                using var heartbeat = new UdpClient(port + 2);
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }
}

/// <summary>
/// A started receiver on a fresh storage folder in the sandbox, with a clock the test moves.
/// </summary>
internal sealed class Receiver : IAsyncDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private Receiver(int port)
    {
        Port = port;
        // The server reads the clock through this lambda, so tests move time by setting Now.
        Server = new JalsaLioServer(Storage, port, "", () => Now);
    }

    /// <summary>
    /// Milliseconds since the Unix epoch, starting from the real time.
    /// </summary>
    public long Now { get; set; } = DateTimeOffset.Now.ToUnixTimeMilliseconds();
    /// <summary>
    /// A fresh folder per receiver; it is not created until something is saved.
    /// </summary>
    public string Storage { get; } = Path.Combine(TestSandbox.Root, "captures-" + Guid.NewGuid().ToString("N"));
    public JalsaLioServer Server { get; }
    public int Port { get; }

    public static async Task<Receiver> StartAsync(int port)
    {
        var receiver = new Receiver(port);
        await receiver.Server.StartAsync();
        return receiver;
    }

    /// <summary>
    /// Header fields for a capture frame with a 2×1 image size.
    /// </summary>
    public static JsonObject Capture(string captureId, string fileName, string format) =>
        new() { ["captureId"] = captureId, ["fileName"] = fileName, ["format"] = format, ["width"] = 2, ["height"] = 1 };

    /// <summary>
    /// An unpaired client whose display name is built from its id.
    /// </summary>
    public PhoneClient Phone(string deviceId) => new("127.0.0.1", Port, deviceId, "Phone " + deviceId);

    public async Task<PhoneClient> PairAsync(string deviceId, bool withKey = false)
    {
        var phone = Phone(deviceId);
        // The key is set before pairing, so the signed mode is the one registered.
        phone.Key = withKey ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : null;
        var reply = await phone.PairAsync(Server.GetState().PairingKey, null, withKey);
        Assert.True(PhoneClient.IsOk(reply), reply.ToJsonString());
        return phone;
    }

    /// <summary>
    /// Whether a frame with the phone's session token is taken, sent over a new connection.
    /// </summary>
    public async Task<bool> AcceptsAsync(PhoneClient phone)
    {
        // A new client with the same id and token, so acceptance rests on the token alone and not
        // on an open connection.
        using var again = Phone(phone.DeviceId);
        again.SessionToken = phone.SessionToken;
        return PhoneClient.IsOk(await again.SendAsync("desktop-state"));
    }

    /// <summary>
    /// Reads a device's last-seen time in milliseconds; Single throws if the id is not listed
    /// exactly once.
    /// </summary>
    public long LastSeen(string deviceId) =>
        Server.GetState().Devices.Single(device => device.Id == deviceId).LastSeen.ToUnixTimeMilliseconds();

    public static async Task UntilAsync(Func<bool> condition)
    {
        // Checks every 20 milliseconds and fails the test once the 10-second Timeout has passed.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < Timeout.TotalMilliseconds, "condition not met in time");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Stopping frees the shared port for the class's next test.
    /// </summary>
    public ValueTask DisposeAsync() => new(Server.StopAsync());
}
