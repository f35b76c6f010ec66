/*
 * The phone's side of the receiver protocol, as JalsaLioServer (JalsaLio.Native) implements
 * it: CPS1 frames over TCP, pairing with the 6-digit code or the QR token, frames authenticated
 * by session token or, with a P-256 key, by a signed header (auth v2), captures with their
 * SHA-256, heartbeat datagrams with their HMAC, and the discovery datagram.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PhoneStandIn;

public sealed class PhoneClient : IDisposable
{
    private readonly TcpClient _tcp = new();
    private readonly string _host;
    private readonly int _port;

    public PhoneClient(string host, int port, string deviceId, string deviceName)
    {
        (_host, _port, DeviceId, DeviceName) = (host, port, deviceId, deviceName);
    }

    public string DeviceId { get; }
    public string DeviceName { get; }
    public string SessionToken { get; set; } = "";
    public string PairingSecret { get; set; } = "";
    /// <summary>
    /// With a key, frames are signed (auth v2); without one they carry the session token.
    /// </summary>
    public ECDsa? Key { get; set; }

    /// <summary>
    /// Pairs with the code or the QR token; on success keeps the secret and session token. With
    /// sendKey the public key goes along, so later frames are signed.
    /// </summary>
    public async Task<JsonObject> PairAsync(string? pairingKey, string? pairingToken, bool sendKey)
    {
        var header = new JsonObject
        {
            ["command"] = "pair",
            ["deviceId"] = DeviceId,
            ["deviceName"] = DeviceName,
            ["pairingKey"] = pairingKey ?? "",
            ["pairingToken"] = pairingToken ?? "",
            ["protocolVersion"] = 2,
        };
        if (sendKey && Key is not null)
        {
            header["devicePublicKey"] = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
        }

        var reply = await ExchangeAsync(header, []);
        if (IsOk(reply))
        {
            SessionToken = (string?)reply["sessionToken"] ?? "";
            PairingSecret = (string?)reply["pairingSecret"] ?? "";
        }

        return reply;
    }

    /// <summary>
    /// Sends an authenticated frame: command "" is a capture. Fields given by the caller are set
    /// last, so they win over the computed ones.
    /// </summary>
    public Task<JsonObject> SendAsync(string command, byte[]? body = null, JsonObject? fields = null)
    {
        body ??= [];
        var header = new JsonObject
        {
            ["command"] = command,
            ["deviceId"] = DeviceId,
            ["deviceName"] = DeviceName,
            ["timestamp"] = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            ["dataLength"] = body.LongLength,
            ["bodySha256"] = body.Length > 0 ? Convert.ToHexStringLower(SHA256.HashData(body)) : "",
            ["protocolVersion"] = 2,
        };
        foreach (var (name, value) in fields ?? [])
        {
            header[name] = value?.DeepClone();
        }

        if (Key is not null)
        {
            var signed = string.Create(
                CultureInfo.InvariantCulture,
                $"CPS1|{header["deviceId"]}|{header["command"]}|{header["captureId"]}|{header["fileName"]}|{header["timestamp"]}|{header["dataLength"]}|{header["bodySha256"]}");
            header["authVersion"] = 2;
            header["headerSignature"] ??= Convert.ToBase64String(
                Key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        }
        else
        {
            header["sessionToken"] ??= SessionToken;
        }

        return ExchangeAsync(header, body);
    }

    /// <summary>
    /// Sends a file as a capture; the format follows the extension unless given.
    /// </summary>
    public Task<JsonObject> SendFileAsync(string path, string? format = null)
    {
        format ??= Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "JPEG",
            ".png" => "PNG",
            _ => "FILE",
        };
        return SendAsync("", File.ReadAllBytes(path), new JsonObject
        {
            ["captureId"] = Guid.NewGuid().ToString("N"),
            ["fileName"] = Path.GetFileName(path),
            ["format"] = format,
        });
    }

    /// <summary>
    /// Writes one frame and returns the next reply; desktop-settings notices on the way are
    /// collected in Notices.
    /// </summary>
    public async Task<JsonObject> ExchangeAsync(JsonObject header, byte[] body)
    {
        if (!_tcp.Connected)
        {
            await _tcp.ConnectAsync(_host, _port);
        }

        var stream = _tcp.GetStream();
        var json = Encoding.UTF8.GetBytes(header.ToJsonString());
        var prefix = new byte[8];
        "CPS1"u8.CopyTo(prefix);
        BinaryPrimitives.WriteInt32BigEndian(prefix.AsSpan(4), json.Length);
        await stream.WriteAsync(prefix);
        await stream.WriteAsync(json);
        await stream.WriteAsync(body);
        while (true)
        {
            await stream.ReadExactlyAsync(prefix);
            var reply = new byte[BinaryPrimitives.ReadInt32BigEndian(prefix.AsSpan(4))];
            await stream.ReadExactlyAsync(reply);
            var node = JsonNode.Parse(reply)!.AsObject();
            if (node.ContainsKey("status"))
            {
                return node;
            }

            Notices.Add(node);
        }
    }

    public List<JsonObject> Notices { get; } = [];

    public static bool IsOk(JsonObject reply) => (string?)reply["status"] == "ok";

    /// <summary>
    /// Sends one heartbeat datagram to the receiver's heartbeat port (port + 2).
    /// </summary>
    public async Task SendHeartbeatAsync(uint sequence)
    {
        var timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        var key = HMACSHA256.HashData(Encoding.UTF8.GetBytes(PairingSecret), "continuity"u8);
        var hmac = Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"{DeviceId}|{sequence}|{timestamp}")));
        var datagram = new JsonObject { ["deviceId"] = DeviceId, ["seq"] = sequence, ["timestamp"] = timestamp, ["hmac"] = hmac };
        using var udp = new UdpClient();
        await udp.SendAsync(Encoding.UTF8.GetBytes(datagram.ToJsonString()), _host, _port + 2);
    }

    /// <summary>
    /// Asks the receiver's discovery port (port + 1) who it is; null when nothing answers in time.
    /// </summary>
    public static async Task<JsonObject?> DiscoverAsync(string host, int port, TimeSpan timeout)
    {
        using var udp = new UdpClient();
        await udp.SendAsync("JALSALIO_DISCOVER"u8.ToArray(), host, port + 1);
        using var cancel = new CancellationTokenSource(timeout);
        try
        {
            var answer = await udp.ReceiveAsync(cancel.Token);
            return JsonNode.Parse(answer.Buffer)?.AsObject();
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _tcp.Dispose();
        Key?.Dispose();
    }
}
