/*
 * Phone stand-in: a small console program that plays the phone's side of the JalsaLio Desktop
 * receiver protocol, written from JalsaLioServer's code, so the receiver can be driven without
 * the phone app. It is not the phone app and not part of the shipped product. Each run sends one
 * command; the device id, secrets and key it gets from pairing are kept in a state file
 * (phone-standin.json in the working directory unless --state names another).
 *
 *   PhoneStandIn [host] [--port 47810] [--state file] [--name "Stand-in phone"] <command> [args]
 *   commands: discover | pair <code> [--key] | pair-qr <token> [--key] | send <file> [--format F]
 *             | list-folders | select-folder [name] | rename <savedPath> <newName>
 *             | delete <savedPath> | desktop-state | stay-in-tray-on | stay-in-tray-off
 *             | show-window | hide-window | quit | heartbeat
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using PhoneStandIn;

var options = new Dictionary<string, string>();
var words = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--key")
    {
        options["key"] = "yes";
    }
    else if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
    {
        options[args[i][2..]] = args[++i];
    }
    else
    {
        words.Add(args[i]);
    }
}

string[] commands =
[
    "discover", "pair", "pair-qr", "send", "list-folders", "select-folder", "rename", "delete", "desktop-state",
    "stay-in-tray-on", "stay-in-tray-off", "show-window", "hide-window", "quit", "heartbeat",
];
var commandIndex = words.FindIndex(word => commands.Contains(word));
if (commandIndex < 0)
{
    Console.Error.WriteLine("usage: PhoneStandIn [host] [--port 47810] [--state file] <command> [args]; commands: " + string.Join(", ", commands));
    return 2;
}

var host = commandIndex > 0 ? words[0] : "127.0.0.1";
var port = int.Parse(options.GetValueOrDefault("port", "47810"));
var command = words[commandIndex];
var rest = words.Skip(commandIndex + 1).ToList();
var statePath = options.GetValueOrDefault("state", "phone-standin.json");
var state = File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath))!.AsObject() : [];

if (command == "discover")
{
    var answer = await PhoneClient.DiscoverAsync(host, port, TimeSpan.FromSeconds(3));
    Console.WriteLine(answer?.ToJsonString() ?? "no answer");
    return answer is null ? 1 : 0;
}

using var phone = new PhoneClient(
    host,
    port,
    (string?)state["deviceId"] ?? "standin-" + Guid.NewGuid().ToString("N")[..8],
    options.GetValueOrDefault("name", (string?)state["deviceName"] ?? "Stand-in phone"))
{
    SessionToken = (string?)state["sessionToken"] ?? "",
    PairingSecret = (string?)state["pairingSecret"] ?? "",
};
if ((string?)state["privateKey"] is { Length: > 0 } privateKey)
{
    phone.Key = ECDsa.Create();
    phone.Key.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
}

JsonObject reply;
switch (command)
{
    case "pair":
    case "pair-qr":
        phone.Key = options.ContainsKey("key") ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : null;
        var secret = rest.FirstOrDefault() ?? "";
        reply = await phone.PairAsync(command == "pair" ? secret : null, command == "pair-qr" ? secret : null, phone.Key is not null);
        if (PhoneClient.IsOk(reply))
        {
            state = new JsonObject
            {
                ["deviceId"] = phone.DeviceId,
                ["deviceName"] = phone.DeviceName,
                ["sessionToken"] = phone.SessionToken,
                ["pairingSecret"] = phone.PairingSecret,
                ["privateKey"] = phone.Key is null ? "" : Convert.ToBase64String(phone.Key.ExportPkcs8PrivateKey()),
                ["heartbeatSequence"] = 0,
            };
        }

        break;

    case "send":
        reply = await phone.SendFileAsync(rest[0], options.GetValueOrDefault("format"));
        break;

    case "heartbeat":
        var sequence = ((uint?)state["heartbeatSequence"] ?? 0) + 1;
        await phone.SendHeartbeatAsync(sequence);
        state["heartbeatSequence"] = sequence;
        reply = new JsonObject { ["sent"] = "heartbeat", ["seq"] = sequence };
        break;

    default:
        reply = await phone.SendAsync(command, fields: command switch
        {
            "select-folder" => new JsonObject { ["folderName"] = rest.FirstOrDefault() ?? "" },
            "rename" => new JsonObject { ["savedPath"] = rest[0], ["newFileName"] = rest[1] },
            "delete" => new JsonObject { ["savedPath"] = rest[0] },
            _ => null,
        });
        break;
}

File.WriteAllText(statePath, state.ToJsonString());
foreach (var notice in phone.Notices)
{
    Console.WriteLine(notice.ToJsonString());
}

Console.WriteLine(reply.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
return !reply.ContainsKey("status") || PhoneClient.IsOk(reply) ? 0 : 1;
