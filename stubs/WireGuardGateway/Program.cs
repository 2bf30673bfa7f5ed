// Stand-in for the provider's WireGuard gateway services, for runs and tests on this machine only;
// start.sh runs it inside the gateway's network namespace, beside the gateway's wireguard-go peer
// (interface wg0). It does what the client talks to:
// - peers: the activations the stand-in API writes to <state>/wg<n>/activations/<uuid>.json become
//   wg0 peers (public key, preshared key, the client's /32); a removed file removes the peer. Marker
//   files: <uuid>.peer tells the API the peer is in place; for tests, <uuid>.drop ends the activation's session, <uuid>.revoked makes the gateway
//   forget the activation (it answers not_found and peer_not_found) while the peer stays;
// - management API (mutual TLS on the gateway's outside address): the server certificate and the
//   client's certificate both chain to the team CA (<state>/wgpki/ca.crt), and the client
//   certificate's name is the peer_id asked about. GET /activation/check, GET /public-ip;
// - session service (UDP on the gateway's tunnel address): the client's envelope and key scheme
//   (HKDF-SHA256 of the activation's preshared key into c2s/s2c keys, AES-256-GCM), sess_start,
//   sess_ping, sess_update and sess_end with the session's state and byte counters. Each step is a
//   line on stdout (start.sh writes it to <state>/wg<n>/gateway.log).
// Usage: WireGuardGateway --state <dir> --n <n> --public-ip <ip> --private-ip <ip> --wgm-port <p> --wgm-public-port <p> --gw-id <id>
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Https;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var config = builder.Configuration;
var state = config["state"]!;
var dir = Path.Combine(state, "wg" + config["n"]);
var publicIp = IPAddress.Parse(config["public-ip"]!);
var privateIp = IPAddress.Parse(config["private-ip"]!);
var gwId = int.Parse(config["gw-id"]!);
var teamCa = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(state, "wgpki", "ca.crt")));
var serverCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "server.crt"), Path.Combine(dir, "server.key"));

var activations = new ConcurrentDictionary<string, Activation>();

void Log(string line) => Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {line}");

bool ChainsToTeamCa(X509Certificate2 certificate)
{
    using var chain = new X509Chain();
    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
    chain.ChainPolicy.CustomTrustStore.Add(teamCa);
    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
    return chain.Build(certificate);
}

builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(publicIp, int.Parse(config["wgm-public-port"]!), listen =>
    listen.UseHttps(https =>
    {
        https.ServerCertificate = serverCertificate;
        https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
        https.ClientCertificateValidation = (certificate, _, _) => ChainsToTeamCa(certificate);
    })));
var app = builder.Build();

// The activation the query names, if the client certificate belongs to its peer and it is known here.
Activation? Asked(HttpContext context)
{
    var q = context.Request.Query;
    var peer = context.Connection.ClientCertificate?.GetNameInfo(X509NameType.SimpleName, false);
    return peer == q["peer_id"] && q["gw_id"] == gwId.ToString() &&
           activations.TryGetValue(q["activation_id"].ToString(), out var a) && a.PeerId == peer && !a.Revoked ? a : null;
}

app.MapGet("/activation/check", (HttpContext context) =>
{
    var found = Asked(context);
    Log($"activation_check activation={context.Request.Query["activation_id"]} status={(found != null ? "exists" : "not_found")}");
    return Results.Json(new { status = found != null ? "exists" : "not_found" });
});

app.MapGet("/public-ip", (HttpContext context) =>
    Asked(context) == null
        ? Results.Json(new { status = "not_found" }, statusCode: 404)
        : Results.Json(new { ip = context.Connection.RemoteIpAddress!.MapToIPv4().ToString() }));

// Peers follow the activation files.
_ = Task.Run(async () =>
{
    var dirActivations = Path.Combine(dir, "activations");
    Directory.CreateDirectory(dirActivations);
    while (true)
    {
        try
        {
            var files = Directory.GetFiles(dirActivations, "*.json").ToDictionary(f => Path.GetFileNameWithoutExtension(f));
            foreach (var (uuid, file) in files.Where(f => !activations.ContainsKey(f.Key)))
            {
                var a = JsonNode.Parse(File.ReadAllText(file))!;
                var activation = new Activation(uuid, (string)a["peer_id"]!, (string)a["device_id"]!, (string)a["client_pub_key"]!,
                    (string)a["psk"]!, (string)a["client_private_ip"]!, (string)a["client_public_ip"]!);
                var pskFile = Path.Combine(dir, "psk.tmp");
                File.WriteAllText(pskFile, activation.Psk + "\n");
                Wg("set", "wg0", "peer", activation.ClientPubKey, "preshared-key", pskFile, "allowed-ips", activation.ClientPrivateIp + "/32");
                File.Delete(pskFile);
                activations[uuid] = activation;
                // The API answers the activation once the peer is in place.
                File.WriteAllText(Path.Combine(dirActivations, uuid + ".peer"), "");
                Log($"peer_added activation={uuid} peer={activation.PeerId} ip={activation.ClientPrivateIp}");
            }
            foreach (var (uuid, activation) in activations.Where(a => !files.ContainsKey(a.Key)))
            {
                Wg("set", "wg0", "peer", activation.ClientPubKey, "remove");
                activations.TryRemove(uuid, out _);
                File.Delete(Path.Combine(dirActivations, uuid + ".peer"));
                Log($"peer_removed activation={uuid}");
            }
            foreach (var (uuid, activation) in activations)
            {
                if (File.Exists(Path.Combine(dirActivations, uuid + ".drop")) && activation.Session != null)
                {
                    Log($"session_dropped activation={uuid} sess_id={activation.Session}");
                    activation.Session = null;
                }
                File.Delete(Path.Combine(dirActivations, uuid + ".drop"));
                if (!activation.Revoked && File.Exists(Path.Combine(dirActivations, uuid + ".revoked")))
                {
                    activation.Revoked = true;
                    Log($"activation_revoked activation={uuid}");
                }
            }
        }
        catch (Exception e)
        {
            Log("activations: " + e.Message);
        }
        await Task.Delay(200);
    }
});

// The session service.
var udp = new UdpClient(new IPEndPoint(privateIp, int.Parse(config["wgm-port"]!)));
_ = Task.Run(async () =>
{
    while (true)
    {
        var datagram = await udp.ReceiveAsync();
        try
        {
            var envelope = JsonNode.Parse(Encoding.UTF8.GetString(datagram.Buffer))!;
            var activationId = (string)envelope["activation_id"]!;
            if ((int?)envelope["v"] != 1 || !activations.TryGetValue(activationId, out var activation))
            {
                Log($"refused activation={activationId}: unknown");
                continue;
            }
            var (c2s, s2c) = Keys(activation.Psk);
            var message = JsonNode.Parse(Decrypt(c2s, Convert.FromBase64String((string)envelope["payload"]!)))!;
            var reply = Handle(activation, (string)message["cmd"]!, message["data"]!);
            var answer = new JsonObject
            {
                ["v"] = 1,
                ["activation_id"] = activationId,
                ["payload"] = Convert.ToBase64String(Encrypt(s2c, reply.ToJsonString()))
            };
            await udp.SendAsync(Encoding.UTF8.GetBytes(answer.ToJsonString()), datagram.RemoteEndPoint);
        }
        catch (Exception e)
        {
            Log($"refused datagram from {datagram.RemoteEndPoint}: {e.GetType().Name}");
        }
    }
});

JsonObject Handle(Activation a, string cmd, JsonNode data)
{
    JsonObject Status(string status) => new() { ["status"] = status };
    if (a.Revoked || (int?)data["gateway_id"] != gwId || (string?)data["peer_id"] != a.PeerId)
        return Status("peer_not_found");
    if ((string?)data["device_id"] != a.DeviceId)
        return Status("device_mismatch");
    if ((string?)data["ip_address"] != a.ClientPublicIp)
        return Status("ip_mismatch");

    lock (a)
    {
        if (cmd == "sess_start")
        {
            a.Session ??= Guid.NewGuid().ToString();
            Log($"sess_start activation={a.Id} sess_id={a.Session} peer={a.PeerId} device={a.DeviceId} rx={a.Rx} tx={a.Tx}");
        }
        else if (cmd is "sess_ping" or "sess_update" or "sess_end")
        {
            if (a.Session == null)
                return Status("session_missing");
            if (data["rx_bytes"] != null)
            {
                a.Rx = (ulong)data["rx_bytes"]!;
                a.Tx = (ulong)data["tx_bytes"]!;
            }
            Log($"{cmd} activation={a.Id} sess_id={a.Session} rx={a.Rx} tx={a.Tx}");
            if (cmd == "sess_end")
            {
                var ended = a.Session;
                a.Session = null;
                return new JsonObject { ["status"] = "ok", ["data"] = new JsonObject { ["sess_id"] = ended, ["sess_rx"] = a.Rx, ["sess_tx"] = a.Tx } };
            }
        }
        else
            return Status("invalid_cmd");

        return new JsonObject { ["status"] = "ok", ["data"] = new JsonObject { ["sess_id"] = a.Session, ["sess_rx"] = a.Rx, ["sess_tx"] = a.Tx } };
    }
}

static (byte[] C2s, byte[] S2c) Keys(string psk)
{
    var ikm = Convert.FromBase64String(psk);
    return (HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, info: Encoding.ASCII.GetBytes("tordetra-wgm c2s v1")),
            HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, info: Encoding.ASCII.GetBytes("tordetra-wgm s2c v1")));
}

static byte[] Encrypt(byte[] key, string text)
{
    var plain = Encoding.UTF8.GetBytes(text);
    var output = new byte[12 + plain.Length + 16];
    RandomNumberGenerator.Fill(output.AsSpan(0, 12));
    using var aes = new AesGcm(key, 16);
    aes.Encrypt(output.AsSpan(0, 12), plain, output.AsSpan(12, plain.Length), output.AsSpan(12 + plain.Length));
    return output;
}

static string Decrypt(byte[] key, byte[] message)
{
    var plain = new byte[message.Length - 28];
    using var aes = new AesGcm(key, 16);
    aes.Decrypt(message.AsSpan(0, 12), message.AsSpan(12, plain.Length), message.AsSpan(12 + plain.Length), plain);
    return Encoding.UTF8.GetString(plain);
}

void Wg(params string[] arguments)
{
    var info = new ProcessStartInfo("wg") { RedirectStandardError = true };
    foreach (var argument in arguments) info.ArgumentList.Add(argument);
    using var process = Process.Start(info)!;
    var error = process.StandardError.ReadToEnd();
    process.WaitForExit();
    if (process.ExitCode != 0) throw new Exception($"wg {arguments[0]}: {error.Trim()}");
}

await app.StartAsync();
Log($"listening management={publicIp}:{config["wgm-public-port"]} session={privateIp}:{config["wgm-port"]}");
await app.WaitForShutdownAsync();

internal class Activation(string id, string peerId, string deviceId, string clientPubKey, string psk, string clientPrivateIp, string clientPublicIp)
{
    public string Id { get; } = id;
    public string PeerId { get; } = peerId;
    public string DeviceId { get; } = deviceId;
    public string ClientPubKey { get; } = clientPubKey;
    public string Psk { get; } = psk;
    public string ClientPrivateIp { get; } = clientPrivateIp;
    public string ClientPublicIp { get; } = clientPublicIp;
    public volatile bool Revoked;
    public string? Session;
    public ulong Rx, Tx;
}
