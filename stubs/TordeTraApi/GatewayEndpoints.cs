// Stand-in for the provider's gateway endpoints (OpenVPN and IKEv2 configs with MFA, OR tokens,
// device slots, access log, root certificate), for runs and tests on this machine only. Gateways,
// their MFA codes and the slot limit come from seed.json ("gateways", "slots"). Configs point at the
// OpenVPN gateway stand-in (stubs/OpenVpnGateway) through its state dir, given as --gateway-state
// <dir>: the gateway's gw<n>/gateway.json gives remote, port, tunnel address and CA; each config's
// freshly issued credentials and client address go to users/<vpn_username>, which the gateway (or,
// for IKEv2, the rasdial stand-in stubs/WindowsRas) checks.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TordeTraApi;

public static class GatewayEndpoints
{
    private record Slot(string DeviceUuid, string DeviceName, string DeviceHostname, string Os);

    private record OrGrant(string UserUuid, DateTime ExpiresAt);

    private static readonly Regex FailedGatewayKey = new(@"^failed_gateways\[\d+\]\[uuid\]$");

    public static void Map(WebApplication app, ApiState api)
    {
        var stateDir = app.Configuration["gateway-state"];
        var gateways = api.Seed["gateways"]?.AsArray().Select(g => g!.AsObject()).ToList() ?? new();
        var slotLimit = (int?)api.Seed["slots"]?["limit"] ?? 1;
        // Devices holding a slot, per user; a device takes one with its first config.
        var slots = new Dictionary<string, List<Slot>>();
        foreach (var held in api.Seed["slots"]?["held"]?.AsArray() ?? new JsonArray())
            SlotsOf(slots, (string)held!["user_uuid"]!).Add(new Slot((string)held["device_uuid"]!,
                (string)held["device_name"]!, (string)held["device_hostname"]!, (string)held["os"]!));
        var orTokens = new ConcurrentDictionary<string, OrGrant>();
        var accessLog = new ConcurrentQueue<(string User, string Gateway, string Device, DateTime At)>();

        JsonObject? ServerOf(JsonObject gateway)
        {
            var file = Path.Combine(stateDir ?? "", $"gw{(int?)gateway["ovpn_server"]}", "gateway.json");
            return stateDir != null && File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : null;
        }

        bool Serves(JsonObject gateway, string protocol) =>
            gateway["protocols"]?.AsArray().Any(p => (string?)p == protocol) == true;

        app.MapGet("/gateways/{gw}/configs/{protocol:regex(^(ovpn|ikev2)$)}", (string gw, string protocol, HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Error(401, "unauthorized");
            var gateway = gateways.FirstOrDefault(g => (string?)g["uuid"] == gw && Serves(g, protocol));
            if (gateway == null) return Error(404, "not_found");

            // A gateway the client reports as failed is replaced by the first other one that is up
            // and asks for no second factor the asked one doesn't.
            string? recommended = null;
            var failed = request.Query.Where(q => FailedGatewayKey.IsMatch(q.Key)).Select(q => q.Value.ToString()).ToHashSet();
            if (failed.Contains(gw))
            {
                var other = gateways.FirstOrDefault(g => Serves(g, protocol) && !failed.Contains((string)g["uuid"]!) && ServerOf(g) != null
                                                         && ((bool?)g["mfa"] != true || (bool?)gateway["mfa"] == true));
                if (other != null)
                {
                    gateway = other;
                    recommended = (string)other["uuid"]!;
                }
            }

            if ((bool?)gateway["mfa"] == true)
            {
                string? orToken = request.Query["or_token"], otp = request.Query["otp"];
                if (orToken != null)
                {
                    if (!orTokens.TryRemove(orToken, out var og) || og.UserUuid != grant.UserUuid || og.ExpiresAt < DateTime.UtcNow)
                        return Error(403, "forbidden");
                }
                else if (otp == null)
                    return Error(403, "mfa_required");
                else if (otp != (string?)gateway["otp"])
                    return Error(403, "forbidden");
            }

            var server = ServerOf(gateway);
            if (server == null) return Error(503, "gateway_unavailable");

            var (device, os) = DeviceOf(request);
            var replace = (string?)request.Query["replace_device_id"];
            lock (slots)
            {
                var held = SlotsOf(slots, grant.UserUuid);
                if (replace != null)
                {
                    held.RemoveAll(s => s.DeviceUuid == replace);
                    RemoveUsers(stateDir!, u => u[4] == replace && u[5] == grant.UserUuid);
                }
                if (!held.Any(s => s.DeviceUuid == device))
                {
                    if (held.Count >= slotLimit)
                        return Error(409, "no_slot_available", "All device slots are in use");
                    held.Add(new Slot(device, $"{os} device", "", os));
                }

                // Fresh credentials for each config; the device's earlier ones stop working.
                RemoveUsers(stateDir!, u => u[4] == device && u[5] == grant.UserUuid);
                var serverNo = ((int?)gateway["ovpn_server"]).ToString();
                var used = ReadUsers(stateDir!).Where(u => u[3] == serverNo).Select(u => u[1]).ToHashSet();
                var gwIp = (string)server["gw_private_ip"]!;
                var prefix = gwIp[..(gwIp.LastIndexOf('.') + 1)];
                var clientIp = Enumerable.Range(10, 240).Select(h => prefix + h).First(ip => !used.Contains(ip));
                var username = "u" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
                var password = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 24);
                var file = Path.Combine(stateDir!, "users", username);
                File.WriteAllLines(file + ".tmp", [password, clientIp, (string)server["netmask"]!, serverNo, device, grant.UserUuid, protocol]);
                File.Move(file + ".tmp", file);

                // IKEv2 dials the gateway's host by name (the phonebook's PhoneNumber).
                if (protocol == "ikev2")
                    return Results.Json(new
                    {
                        recommended_gateway_id = recommended,
                        gw_private_ip = gwIp,
                        vpn_username = username,
                        client_private_ip = clientIp,
                        interface_metric = (int?)gateway["interface_metric"],
                        vpn_password = password,
                        hostname = (string)server["remote"]!
                    });

                var ovpn = $"client\ndev tun\nproto tcp-client\nremote {server["remote"]} {server["port"]}\nnobind\n" +
                           "connect-retry-max 1\nremote-cert-tls server\nverb 3\n" +
                           $"<ca>\n{File.ReadAllText((string)server["ca"]!).Trim()}\n</ca>\n";
                return Results.Json(new
                {
                    recommended_gateway_id = recommended,
                    gw_private_ip = gwIp,
                    vpn_username = username,
                    client_private_ip = clientIp,
                    interface_metric = (int?)gateway["interface_metric"],
                    vpn_password = password,
                    management_port = (int?)gateway["management_port"] ?? 7505,
                    ovpn_config_data = ovpn
                });
            }
        });

        // A one-time token standing in for the second factor on reconnects nobody can type an OTP for.
        app.MapGet("/user/or-token", (HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Error(401, "unauthorized");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            var expiresAt = DateTime.UtcNow.AddMinutes(5);
            orTokens[token] = new OrGrant(grant.UserUuid, expiresAt);
            return Results.Json(new { type = "or", token, expires_at = (int)new DateTimeOffset(expiresAt).ToUnixTimeSeconds() });
        });

        app.MapGet("/user/slot-availability", (HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Error(401, "unauthorized");
            var (device, _) = DeviceOf(request);
            lock (slots)
            {
                var held = SlotsOf(slots, grant.UserUuid);
                return Results.Json(new
                {
                    available = held.Any(s => s.DeviceUuid == device) || held.Count < slotLimit,
                    connected_slots = held.Where(s => s.DeviceUuid != device).Select(s => new
                    {
                        device_name = s.DeviceName,
                        device_hostname = s.DeviceHostname,
                        device_uuid = s.DeviceUuid,
                        icons = new { dark_theme = $"/icons/{s.Os}-dark.svg", light_theme = $"/icons/{s.Os}-light.svg" }
                    })
                });
            }
        });

        app.MapPost("/device/access-log", (HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Error(401, "unauthorized");
            var form = request.Form;
            accessLog.Enqueue((grant.UserUuid, form["gateway_id"].ToString(), form["device_id"].ToString(), DateTime.UtcNow));
            Console.WriteLine($"access-log user={grant.UserUuid} gateway={form["gateway_id"]} device={form["device_id"]}");
            return Results.Json(new { });
        });

        app.MapGet("/certificate/root", (HttpRequest request) =>
        {
            if (api.Tokens.Check(request) == null) return Error(401, "unauthorized");
            var ca = Path.Combine(stateDir ?? "", "pki", "ca.crt");
            return stateDir != null && File.Exists(ca)
                ? Results.Json(new { certificate = File.ReadAllText(ca) })
                : Error(404, "not_found");
        });
    }

    private static IResult Error(int status, string error, string? description = null) =>
        Results.Json(new { error, error_description = description ?? error }, statusCode: status);

    private static List<Slot> SlotsOf(Dictionary<string, List<Slot>> slots, string user) =>
        slots.TryGetValue(user, out var list) ? list : slots[user] = new List<Slot>();

    /// <summary>The device_uuid and os of the request's User-Agent ("os=..;...;device_uuid=..;").</summary>
    private static (string Device, string Os) DeviceOf(HttpRequest request)
    {
        var agent = request.Headers.UserAgent.ToString();
        string Part(string name) => Regex.Match(agent, $@"(?:^|;){name}=([^;]*)").Groups[1].Value;
        return (Part("device_uuid"), Part("os"));
    }

    /// <summary>The issued users: password, client ip, netmask, server, device uuid, user uuid, protocol, file.</summary>
    private static IEnumerable<string[]> ReadUsers(string stateDir) =>
        Directory.GetFiles(Path.Combine(stateDir, "users")).Where(f => !f.EndsWith(".tmp"))
            .Select(f => File.ReadAllLines(f).Append(f).ToArray());

    private static void RemoveUsers(string stateDir, Func<string[], bool> match)
    {
        foreach (var user in ReadUsers(stateDir).Where(u => u.Length > 6 && match(u)).ToList())
            File.Delete(user[^1]);
    }
}
