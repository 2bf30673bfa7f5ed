using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace TordeTra.Tests.MireZa;

/// <summary>
/// The OpenVPN gateway stand-ins 1 and 2 (stubs/OpenVpnGateway, in namespaces of their own off this
/// test run's) and the stand-in API serving their configs, from a seed without posture rules (the
/// tests are about the tunnel) and with more gateways: one listed with a server that never answers
/// (gw3's address has no route) and one whose server is down (no gw4 at all).
/// </summary>
public sealed class OpenVpnLab : IDisposable
{
    public const string Gw1 = "3a9e4b10-0000-4000-8000-0000000000a1", Gw2 = "3a9e4b10-0000-4000-8000-0000000000a2",
        GwMfa = "3a9e4b10-0000-4000-8000-0000000000a3", GwSilent = "3a9e4b10-0000-4000-8000-0000000000a4",
        GwDown = "3a9e4b10-0000-4000-8000-0000000000a5";
    public const string AlicePhone = "5d0c8e2a-0000-4000-8000-0000000000d1";

    public readonly string State = Path.Combine(Path.GetTempPath(), "ovpn-lab-" + Guid.NewGuid().ToString("N")[..8]);
    public readonly StandInApi Api;

    public OpenVpnLab()
    {
        Gateway("start.sh", 1);
        Gateway("start.sh", 2);
        Directory.CreateDirectory(Path.Combine(State, "gw3"));
        File.WriteAllText(Path.Combine(State, "gw3", "gateway.json"),
            File.ReadAllText(Path.Combine(State, "gw1", "gateway.json")).Replace("172.30.1.2", "172.30.3.2").Replace("10.208.1.1", "10.208.3.1"));
        Api = new StandInApi($"--gateway-state {State} --seed {Seed(100)}");
    }

    /// <summary>A seed file with the given device slot limit per user.</summary>
    public string Seed(int slotLimit)
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(Built.Output("stubs/TordeTraApi"), "seed.json")))!;
        seed["posture"]!["teams"]!["acme"]!["device_posture_check"] = new JsonArray();
        seed["slots"]!["limit"] = slotLimit;
        var gateways = seed["gateways"]!.AsArray();
        foreach (var (uuid, server) in new[] { (GwSilent, 3), (GwDown, 4) })
        {
            var gateway = gateways[0]!.DeepClone();
            gateway["uuid"] = uuid;
            gateway["ovpn_server"] = server;
            gateways.Add(gateway);
        }
        var file = Path.Combine(State, $"seed-{slotLimit}.json");
        File.WriteAllText(file, seed.ToJsonString());
        return file;
    }

    public void Gateway(string script, int n)
    {
        using var process = Process.Start("bash", $"{Path.Combine(Built.Root, "stubs", "OpenVpnGateway", script)} {State} {n}");
        if (!process.WaitForExit(60000) || process.ExitCode != 0)
            throw new Exception($"{script} {n} failed");
    }

    /// <summary>The IPv4 address on the client's tunnel interface, or null when there is none.</summary>
    public static string? Tunnel() =>
        NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == "tun0")?.GetIPProperties()
            .UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();

    public static async Task Eventually(Func<bool> condition, int timeoutMs = 30000)
    {
        for (var waited = 0; !condition(); waited += 200)
        {
            if (waited > timeoutMs) throw new TimeoutException();
            await Task.Delay(200);
        }
    }

    public void Dispose()
    {
        Api.Dispose();
        Gateway("stop.sh", 1);
        Gateway("stop.sh", 2);
        Directory.Delete(State, true);
    }
}
