/*
 * Runs the WireGuard connect tests against a gateway that shell scripts start, and against an API
 * process pointed at that gateway's state folder. The fixture starts the gateway with start.sh,
 * writes a seed copy with the acme team's device_posture_check list emptied, and then starts the
 * API with that seed and state. Dispose reverses the order: it stops the API, runs stop.sh and
 * deletes the folder last. Tests see the gateway only through its state folder: the activation
 * JSON files under wg1/activations, the marker files written beside them, and text counted in
 * wg1/gateway.log.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain;

namespace TordeTra.Tests.MireZa;

/// <summary>
/// The WireGuard gateway stand-in (stubs/WireGuardGateway, server 1) in a namespace of its own, and
/// the stand-in API serving it, from a seed copy whose team has no posture rules.
/// </summary>
public sealed class WireGuardGatewayFixture : IDisposable
{
    /// <summary>
    /// Gateway id that the tests pass in the connect command and expect back in
    /// connectionStatusUpdate lines.
    /// </summary>
    public const string Gateway = "3a9e4b10-0000-4000-8000-0000000000b1";
    /// <summary>
    /// Each fixture gets its own temp folder, named with the first 8 hex characters of a new Guid;
    /// both scripts receive it as their first argument.
    /// </summary>
    public readonly string State = Path.Combine(Path.GetTempPath(), "wggw-test-" + Guid.NewGuid().ToString("N")[..8]);
    public readonly StandInApi Api;
    public string Activations => Path.Combine(State, "wg1", "activations");
    /// <summary>
    /// Read afresh on every access, so each poll in WaitForGatewayLog sees the latest text;
    /// File.ReadAllText throws while the file does not exist.
    /// </summary>
    public string GatewayLog => File.ReadAllText(Path.Combine(State, "wg1", "gateway.log"));

    public WireGuardGatewayFixture()
    {
        // The fixture never creates State, so the seed write below depends on start.sh having made
        // the folder; otherwise WriteAllText throws DirectoryNotFoundException.
        Script("start.sh");
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(Built.Output("stubs/TordeTraApi"), "seed.json")))!;
        // Only the copy is edited: the acme team's device_posture_check becomes an empty array,
        // and the built seed.json is left as it is.
        seed["posture"]!["teams"]!["acme"]!["device_posture_check"] = new JsonArray();
        File.WriteAllText(Path.Combine(State, "seed.json"), seed.ToJsonString());
        Api = new StandInApi($"--seed {State}/seed.json --gateway-state {State}");
    }

    /// <summary>
    /// Activation ids are the file names without .json; tests compare two snapshots with Except to
    /// find the one a connect created.
    /// </summary>
    public string[] ActivationIds() => Directory.GetFiles(Activations, "*.json").Select(Path.GetFileNameWithoutExtension).ToArray()!;

    /// <summary>Waits until the gateway's log holds the text this many times.</summary>
    public async Task WaitForGatewayLog(string text, int count = 1)
    {
        // Occurrences are counted by splitting: text found twice gives three pieces, so 3 - 1 = 2.
        // It polls every 100 ms up to 150 times, about 15 s, then asserts once more so that a
        // timeout fails with the whole log in the message.
        for (var i = 0; i < 150 && GatewayLog.Split(text).Length - 1 < count; i++) await Task.Delay(100);
        Assert.True(GatewayLog.Split(text).Length - 1 >= count, $"gateway log lacks {count}x {text}:\n{GatewayLog}");
    }

    private void Script(string name)
    {
        // Runs the named script from the stubs/WireGuardGateway source folder with the state
        // folder and server number 1 as arguments, and passes the built gateway assembly path in
        // WGGW_DLL.
        var psi = new ProcessStartInfo(Path.Combine(Built.Root, "stubs", "WireGuardGateway", name), $"{State} 1")
            { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["WGGW_DLL"] = Path.Combine(Built.Output("stubs/WireGuardGateway"), "WireGuardGateway.dll");
        using var process = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is drained synchronously, so neither pipe can
        // fill and block the script; the stderr text is used only as the assertion message on a
        // non-zero exit.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{name}: {error.Result}");
    }

    public void Dispose()
    {
        Api.Dispose();
        Script("stop.sh");
        Directory.Delete(State, true);
    }
}

/// <summary>Connect through WireGuard (M10) and its in-place reconnect (M23).</summary>
[Collection("Pipes")]
public class WireGuardTests(WireGuardGatewayFixture gw) : IClassFixture<WireGuardGatewayFixture>
{
    /// <summary>
    /// Path of the tunnel config file whose AllowedIPs line the connect test reads.
    /// </summary>
    private const string Conf = "/usr/share\\TordeTra\\Service\\/TordeTra.conf";

    [Fact]
    public async Task ConnectStartsTheSessionAndDisconnectEndsIt()
    {
        await using var run = new WireGuardRun(gw.Api);
        await run.SignIn(gw.Api);
        // Snapshot taken before connecting, because the shared fixture may already hold
        // activations from earlier tests.
        var earlier = gw.ActivationIds();
        run.Send("connect", "wireguard", WireGuardGatewayFixture.Gateway, "false");
        await run.App.Until($"connectionStatusUpdate;wireguard;connected;{WireGuardGatewayFixture.Gateway}", 60000);

        // Exactly one new activation file must appear for one connect.
        var activation = Assert.Single(gw.ActivationIds().Except(earlier));
        await gw.WaitForGatewayLog($"sess_start activation={activation}");
        // allowed 10.209.1.0/24 minus disallowed 10.209.1.128/25
        Assert.Contains("AllowedIPs = 10.209.1.0/25", File.ReadAllText(Conf));

        run.Send("disconnect");
        await run.App.Until("connectionStatusUpdate;;disconnected;", 30000);
        await gw.WaitForGatewayLog($"sess_end activation={activation}");
        // ip link show exits non-zero once the TordeTra interface is gone.
        Assert.False(WireGuardRun.TunnelUp());
    }

    [Fact]
    public async Task ALostSessionReusesTheActivationAndALostActivationGetsAFreshOne()
    {
        await using var run = new WireGuardRun(gw.Api);
        await run.SignIn(gw.Api);
        var earlier = gw.ActivationIds();
        run.Send("connect", "wireguard", WireGuardGatewayFixture.Gateway, "false");
        await run.App.Until($"connectionStatusUpdate;wireguard;connected;{WireGuardGatewayFixture.Gateway}", 60000);
        var first = Assert.Single(gw.ActivationIds().Except(earlier));

        // The gateway ends the session: sess_ping gets session_missing, the activation still exists.
        File.WriteAllText(Path.Combine(gw.Activations, first + ".drop"), "");
        await run.App.Until("connectionStatusUpdate;wireguard;reconnecting;", 30000);
        await run.App.Until("connectionStatusUpdate;wireguard;connected;", 60000);
        // The set of new activations is still only first, so the reconnect reused it.
        Assert.Equal([first], gw.ActivationIds().Except(earlier));
        await gw.WaitForGatewayLog($"activation_check activation={first} status=exists");
        // Count 2: the first connect and the reconnect each logged sess_start for the same
        // activation.
        await gw.WaitForGatewayLog($"sess_start activation={first}", 2);

        // The gateway forgets the activation: peer_not_found, then a fresh activation.
        File.WriteAllText(Path.Combine(gw.Activations, first + ".revoked"), "");
        await run.App.Until("connectionStatusUpdate;wireguard;reconnecting;", 30000);
        await run.App.Until("connectionStatusUpdate;wireguard;connected;", 60000);
        // Single over the difference also requires the first activation's file to be gone, leaving
        // only the new id.
        var second = Assert.Single(gw.ActivationIds().Except(earlier));
        Assert.NotEqual(first, second);
        await gw.WaitForGatewayLog($"activation_check activation={first} status=not_found");
        await gw.WaitForGatewayLog($"sess_start activation={second}");
    }

    [Theory]
    [InlineData("172.31.1.50", "255.255.255.0", true)] // in the gateway link's 172.31.1.0/24
    [InlineData("172.16.0.10", "255.240.0.0", true)] // 172.16.0.0/12 holds that link
    [InlineData("172.31.1.1", "255.255.255.0", false)] // an interface with the client's own ip is the tunnel
    [InlineData("10.209.1.10", "255.255.255.0", false)]
    public async Task ASubnetOverlappingALocalNetworkIsRefusedBeforeActivation(string ip, string mask, bool conflict)
    {
        // The agent is built directly, with only the session routine, sender and gateway client
        // real and the other dependencies null, so Connect runs its subnet check and then has
        // nothing to activate against.
        var log = WireGuardRuleTests.Log;
        var sender = new WireGuardSecureSessionDataSender(new WireGuardSecurity(), log);
        var gatewayApi = new WgGatewayApiClient(log);
        var agent = new WireGuard(log, null!, null!, "", null!, null!, new WireGuardSessionRoutine(log, sender, gatewayApi),
            sender, null!, gatewayApi, () => "");
        var connect = agent.Connect(new WireGuardConfig { ClientPrivateIp = ip, ClientPrivateMask = mask }, "linux", "4.7.0",
            WireGuardGatewayFixture.Gateway, CancellationToken.None);
        // A conflict must throw before activation; without one, Connect returns false.
        if (conflict)
            await Assert.ThrowsAsync<SubnetConflictException>(() => connect);
        else
            Assert.False(await connect); // past the check; there is no API to activate at
    }
}

/// <summary>MireZa as in MireZaRun; on dispose it also removes a tunnel the killed service left.</summary>
internal sealed class WireGuardRun(StandInApi api) : IAsyncDisposable
{
    /// <summary>
    /// Every member forwards to the wrapped MireZaRun; only dispose adds behaviour.
    /// </summary>
    private readonly MireZaRun _run = new(api);
    public Lines App => _run.App;
    public void Send(params string[] parts) => _run.Send(parts);
    public Task<(string Device, string[] Tokens)> SignIn(StandInApi a) => _run.SignIn(a);
    public string Log() => _run.Log();

    /// <summary>
    /// The 'is { } p' pattern treats a null Process as no tunnel; so do a non-zero exit and no exit
    /// within 5 s.
    /// </summary>
    public static bool TunnelUp() => Process.Start(new ProcessStartInfo("ip", "link show TordeTra") { RedirectStandardOutput = true, RedirectStandardError = true })
        is { } p && p.WaitForExit(5000) && p.ExitCode == 0;

    public async ValueTask DisposeAsync()
    {
        await _run.DisposeAsync();
        // Runs after the wrapped run is disposed, so a TordeTra link the service left behind is
        // deleted and does not carry into the next test.
        if (TunnelUp()) Process.Start("ip", "link delete TordeTra").WaitForExit(5000);
    }
}
