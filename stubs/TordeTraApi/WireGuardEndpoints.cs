// Stand-in for the provider's WireGuard endpoints, for runs and tests on this machine only: the
// WireGuard config of a gateway and its activation. Gateways with "wireguard" in their protocols
// (seed.json) point at the WireGuard gateway stand-in (stubs/WireGuardGateway) through the state dir
// given as --gateway-state <dir>: its wg<n>/gateway.json (n = the gateway's "wg_server") gives the
// gateway's addresses, ports, public key and team CA. A config gives the device its own VPN username
// and tunnel address at that gateway, and a user certificate signed by the team CA for the gateway's
// management API. An activation makes a fresh WireGuard key pair and preshared key (wireguard-tools'
// `wg genkey`, `wg pubkey`, `wg genpsk`) and writes them to wg<n>/activations/<uuid>.json, where the
// gateway takes it up as a peer (and marks it with <uuid>.peer, which the reply waits for); it
// replaces the device's earlier activation at that gateway.
// These gateways ask for no second factor and take no device slot.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TordeTraApi;

public static class WireGuardEndpoints
{
    private record Peer(string Username, string ClientIp);

    public static void Map(WebApplication app, ApiState api)
    {
        var stateDir = app.Configuration["gateway-state"];
        var gateways = api.Seed["gateways"]?.AsArray().Select(g => g!.AsObject())
            .Where(g => g["protocols"]?.AsArray().Any(p => (string?)p == "wireguard") == true).ToList() ?? new();
        // Each device's username and tunnel address per gateway, by (user, device, gateway).
        var peers = new Dictionary<(string, string, string), Peer>();

        JsonObject? ServerOf(JsonObject gateway)
        {
            var file = Path.Combine(stateDir ?? "", $"wg{(int?)gateway["wg_server"]}", "gateway.json");
            return stateDir != null && File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : null;
        }

        app.MapGet("/gateways/{gw}/configs/wireguard", (string gw, HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Error(401, "unauthorized");
            var gateway = gateways.FirstOrDefault(g => (string?)g["uuid"] == gw);
            if (gateway == null) return Error(404, "not_found");
            var server = ServerOf(gateway);
            if (server == null) return Error(503, "gateway_unavailable");

            var key = (grant.UserUuid, DeviceOf(request), gw);
            Peer peer;
            lock (peers)
            {
                if (!peers.TryGetValue(key, out peer!))
                {
                    var gwIp = (string)server["gw_private_ip"]!;
                    var prefix = gwIp[..(gwIp.LastIndexOf('.') + 1)];
                    var used = peers.Values.Select(p => p.ClientIp).ToHashSet();
                    peer = peers[key] = new Peer("w" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
                        Enumerable.Range(10, 240).Select(h => prefix + h).First(ip => !used.Contains(ip)));
                }
            }

            var (certificate, privateKey) = IssueUserCertificate(peer.Username, (string)server["ca"]!, (string)server["ca_key"]!);
            return Results.Json(new
            {
                recommended_gateway_id = (string?)null,
                gw_private_ip = (string)server["gw_private_ip"]!,
                vpn_username = peer.Username,
                client_private_ip = peer.ClientIp,
                client_private_mask = (string)server["client_private_mask"]!,
                interface_metric = (int?)gateway["interface_metric"],
                gw_id = (int)server["gw_id"]!,
                gw_public_ip = (string)server["gw_public_ip"]!,
                wg_port = (int)server["wg_port"]!,
                allowed_ips = gateway["allowed_ips"]?.DeepClone() ?? new JsonArray(((string)server["gw_private_ip"]!) + "/24"),
                disallowed_ips = gateway["disallowed_ips"]?.DeepClone() ?? new JsonArray(),
                allowed_domains = gateway["allowed_domains"]?.DeepClone() ?? new JsonArray(),
                disallowed_domains = gateway["disallowed_domains"]?.DeepClone() ?? new JsonArray(),
                dns = gateway["dns"]?.DeepClone() ?? new JsonArray(),
                user_certificate = certificate,
                user_private_key = privateKey,
                team_certificate = File.ReadAllText((string)server["ca"]!)
            });
        });

        app.MapPost("/gateways/{gw}/wireguard/activation", (string gw, HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Error(401, "unauthorized");
            var gateway = gateways.FirstOrDefault(g => (string?)g["uuid"] == gw);
            if (gateway == null) return Error(404, "not_found");
            var server = ServerOf(gateway);
            if (server == null) return Error(503, "gateway_unavailable");
            var device = DeviceOf(request);
            Peer? peer;
            lock (peers) peers.TryGetValue((grant.UserUuid, device, gw), out peer);
            if (peer == null) return Error(400, "bad_request", "No WireGuard config was issued to this device");

            var privateKey = Wg("genkey");
            var activation = new JsonObject
            {
                ["activation_uuid"] = Guid.NewGuid().ToString(),
                ["peer_id"] = peer.Username,
                ["device_id"] = device,
                ["client_pub_key"] = Wg("pubkey", privateKey),
                ["psk"] = Wg("genpsk"),
                ["client_private_ip"] = peer.ClientIp,
                ["client_public_ip"] = (string)server["client_public_ip"]!
            };
            var folder = Path.Combine(stateDir!, $"wg{(int?)gateway["wg_server"]}", "activations");
            foreach (var earlier in Directory.GetFiles(folder, "*.json"))
                if ((string?)JsonNode.Parse(File.ReadAllText(earlier))!["peer_id"] == peer.Username)
                    File.Delete(earlier);
            var file = Path.Combine(folder, (string)activation["activation_uuid"]! + ".json");
            File.WriteAllText(file + ".tmp", activation.ToJsonString());
            File.Move(file + ".tmp", file);
            // The gateway has the peer when it marks it, which it does within a few polls.
            for (var i = 0; i < 60 && !File.Exists(Path.ChangeExtension(file, ".peer")); i++)
                Thread.Sleep(50);

            var reply = new JsonObject
            {
                ["wgp_priv_key"] = privateKey,
                ["wgp_psk_key"] = (string)activation["psk"]!,
                ["activation_uuid"] = (string)activation["activation_uuid"]!,
                ["wgs_pub_key"] = (string)server["wgs_pub_key"]!,
                ["client_public_ip"] = (string)server["client_public_ip"]!,
                ["status"] = 1,
                ["wgm_port"] = (int)server["wgm_port"]!,
                ["wgm_public_port"] = (int)server["wgm_public_port"]!
            };
            // Session timings (sess_ping_interval, …) as the gateway's seed entry gives them.
            foreach (var (name, value) in gateway["session"]?.AsObject() ?? new JsonObject())
                reply[name] = value?.DeepClone();
            return Results.Json(reply);
        });
    }

    private static IResult Error(int status, string error, string? description = null) =>
        Results.Json(new { error, error_description = description ?? error }, statusCode: status);

    /// <summary>The device_uuid of the request's User-Agent ("...;device_uuid=..;").</summary>
    private static string DeviceOf(HttpRequest request) =>
        Regex.Match(request.Headers.UserAgent.ToString(), @"(?:^|;)device_uuid=([^;]*)").Groups[1].Value;

    /// <summary>A client certificate (EC P-256) named after the VPN username, signed by the team CA; PEM.</summary>
    private static (string Certificate, string PrivateKey) IssueUserCertificate(string username, string caPath, string caKeyPath)
    {
        using var ca = X509Certificate2.CreateFromPemFile(caPath, caKeyPath);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + username, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.2") }, false));
        var serial = RandomNumberGenerator.GetBytes(12);
        serial[0] &= 0x7F;
        // Within the CA's own validity.
        var notAfter = new DateTimeOffset(ca.NotAfter.ToUniversalTime()) < DateTimeOffset.UtcNow.AddDays(7)
            ? new DateTimeOffset(ca.NotAfter.ToUniversalTime()) : DateTimeOffset.UtcNow.AddDays(7);
        using var certificate = request.Create(ca, new DateTimeOffset(ca.NotBefore.ToUniversalTime()), notAfter, serial);
        return (certificate.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>Runs wireguard-tools' wg with the given input; its output without the newline.</summary>
    private static string Wg(string command, string? input = null)
    {
        var info = new ProcessStartInfo("wg", command) { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var process = Process.Start(info)!;
        process.StandardInput.Write(input == null ? "" : input + "\n");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"wg {command} failed");
    }
}
