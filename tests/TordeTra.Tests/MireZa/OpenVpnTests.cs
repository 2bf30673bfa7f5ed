/*
 * Drives a MireZa process through OpenVPN connects, MFA codes, slot replacement, reconnects, a
 * restart, health-check recovery, failed-gateway handling, a subnet conflict and a disconnect
 * race, against the gateways and API of the shared OpenVpnLab fixture. Each test signs in through
 * SignedIn, sends commands with run.Send, waits on the app pipe for connectionStatusUpdate lines
 * through State, and then checks the IPv4 address of tun0 through Tunnel() or waits for NoTunnel.
 * The fixture is shared by the whole class, so tests that stop gateway 1 or rewrite its
 * gateway.json put them back in finally blocks. The Pipes collection keeps these tests from
 * running in parallel with the other tests of that collection.
 */
using System.Diagnostics;
using static TordeTra.Tests.MireZa.OpenVpnLab;

namespace TordeTra.Tests.MireZa;

/// <summary>
/// VPN through OpenVPN (M9, M12-M15, M19, M23) with MireZa as a process, the app's commands over its
/// pipes, Debian's openvpn as the client and the gateway stand-ins; then the rules they rest on.
/// </summary>
[Collection("Pipes")]
public class OpenVpnTests(OpenVpnLab lab) : IClassFixture<OpenVpnLab>
{
    /// <summary>
    /// Uses the given API, or the lab's own when none is given, for both the run and its sign-in,
    /// with bob's credentials by default. A test with its own seed passes its API here so that the
    /// service and the sign-in talk to the same server.
    /// </summary>
    private async Task<MireZaRun> SignedIn(StandInApi? api = null, string user = "bob@acme.test", string password = "bob-pass")
    {
        var run = new MireZaRun(api ?? lab.Api);
        await run.SignIn(api ?? lab.Api, user, password);
        return run;
    }

    /// <summary>
    /// Waits for a line such as connectionStatusUpdate;openvpn;connected;&lt;Gw1's uuid&gt; on the
    /// app pipe and returns its fields. The wait lasts 60 s unless the caller gives a longer one.
    /// </summary>
    private static Task<string[]> State(MireZaRun run, string state, string gateway, int timeoutMs = 60000) =>
        run.App.Until($"connectionStatusUpdate;openvpn;{state};{gateway}", timeoutMs);

    /// <summary>
    /// prefix already holds the command and the protocol joined by ';', so "reconnect;openvpn"
    /// reuses this helper. The trailing "false" is the flag that the persistent-connection test
    /// sets to true.
    /// </summary>
    private static async Task Connected(MireZaRun run, string gateway, string prefix = "connect;openvpn")
    {
        run.Send(prefix, gateway, "false");
        await State(run, "connecting", gateway);
        await State(run, "connected", gateway);
    }

    /// <summary>
    /// Passes only when tun0 has no IPv4 address and no openvpn process is left. Eventually polls
    /// this every 200 ms for up to 30 s.
    /// </summary>
    private static async Task NoTunnel()
    {
        await Eventually(() => Tunnel() == null && Process.GetProcessesByName("openvpn").Length == 0);
    }

    [Fact]
    public async Task ConnectBringsUpTheTunnelAndDisconnectTakesItDown()
    {
        await using var run = await SignedIn();
        await Connected(run, Gw1);
        Assert.StartsWith("10.208.1.", Tunnel());
        // The access-log call can be logged after the connected status arrives, so the test waits
        // for the line before it asserts on the log.
        await run.WaitForLog("API /access-log (200)");
        Assert.Contains("API /access-log (200)", run.Log());

        run.Send("disconnect");
        // A disconnect reports empty protocol and gateway fields.
        await run.App.Until("connectionStatusUpdate;;disconnected;");
        await NoTunnel();
    }

    [Fact]
    public async Task AnMfaGatewayAsksForTheCodeAndConnectsWithTheRightOne()
    {
        await using var run = await SignedIn();
        run.Send("connect", "openvpn", GwMfa, "false");
        // A plain connect to the MFA gateway stops at mfarequired. The wrong code then gives
        // mfaforbidden without ending the attempt, so a second connectMfa with the accepted code
        // still connects.
        await State(run, "mfarequired", GwMfa);
        run.Send("connectMfa", "openvpn", GwMfa, "false", "111111");
        await State(run, "mfaforbidden", GwMfa);
        run.Send("connectMfa", "openvpn", GwMfa, "false", "246810");
        await State(run, "connected", GwMfa);
        Assert.StartsWith("10.208.1.", Tunnel());
    }

    [Fact]
    public async Task WithNoFreeSlotTheAppPicksADeviceToReplace()
    {
        // A separate API with a one-slot seed that shares the lab's gateway state, so alice's
        // connect finds no free slot.
        using var api = new StandInApi($"--gateway-state {lab.State} --seed {lab.Seed(1)}");
        await using var run = await SignedIn(api, "alice@acme.test", "alice-pass");
        run.Send("connect", "openvpn", Gw1, "true");
        var slots = await run.App.Until("slotsRequired;");
        // slots[1] lists the devices that can be replaced. The last three fields repeat the
        // connect's protocol, gateway and flag, and connectSlots sends these back with the chosen
        // device.
        Assert.Contains(AlicePhone, slots[1]);
        Assert.Equal(["openvpn", Gw1, "true"], slots[^3..]);

        run.Send("connectSlots", "openvpn", Gw1, "true", AlicePhone);
        await State(run, "connected", Gw1);
        Assert.StartsWith("10.208.1.", Tunnel());
    }

    [Fact]
    public async Task ReconnectMovesTheTunnelToAnotherGatewayAndKeepsItWhenTheOtherIsDown()
    {
        await using var run = await SignedIn();
        await Connected(run, Gw1);
        // A reconnect moves the tunnel from gw1's 10.208.1. range into gw2's 10.208.2. range.
        await Connected(run, Gw2, "reconnect;openvpn");
        Assert.StartsWith("10.208.2.", Tunnel());

        run.Send("reconnect", "openvpn", GwDown, "false");
        // GwDown points at server 4, which has no gateway running. The failure is reported against
        // Gw2, the gateway still in use, and the gw2 tunnel stays up.
        await State(run, "gateway-unavailable", Gw2);
        Assert.StartsWith("10.208.2.", Tunnel());
    }

    [Fact]
    public async Task APersistentConnectionComesBackAtTheNextStartWithoutTheCode()
    {
        // Not disposed with await using, because the run is disposed by hand once its process has
        // exited. Its directory is then reused by the second run.
        var first = await SignedIn();
        first.Send("connectMfa", "openvpn", GwMfa, "true", "246810");
        await State(first, "connected", GwMfa);
        // The service stops (as at shutdown): the tunnel goes down, the stored connection stays.
        Process.Start("kill", ["-TERM", first.Process.Id.ToString()]).WaitForExit();
        await first.Process.WaitForExitAsync();
        await first.DisposeAsync();
        await NoTunnel();

        // Reuses first.Dir and sends no connect and no code, so the service's own reconnect of the
        // stored connection is what gets reported.
        await using var run = new MireZaRun(lab.Api, first.Dir);
        // The app's pipe is open already, so the service reports to it.
        await State(run, "connecting", GwMfa);
        await State(run, "connected", GwMfa);
        Assert.StartsWith("10.208.1.", Tunnel());
    }

    [Fact]
    public async Task WhenTheTunnelDropsTheHealthCheckBringsItBack()
    {
        await using var run = await SignedIn();
        await Connected(run, Gw1);
        try
        {
            // Stopping gw1's server drops the tunnel, and the health check reports reconnecting
            // until start.sh brings the server back.
            lab.Gateway("stop.sh", 1);
            await State(run, "reconnecting", Gw1);
            lab.Gateway("start.sh", 1);
            await State(run, "connected", Gw1);
            Assert.StartsWith("10.208.1.", Tunnel());
        }
        finally
        {
            // When the test failed before gw1 was started again, the missing pid file makes it
            // start here, so later tests of the shared fixture find gw1 running.
            if (!File.Exists(Path.Combine(lab.State, "gw1", "openvpn.pid")))
                lab.Gateway("start.sh", 1);
        }
    }

    [Fact]
    public async Task AFailedGatewayIsSentWithTheNextConfigUntilAConnectSucceeds()
    {
        await using var run = await SignedIn();
        run.Send("connect", "openvpn", GwSilent, "false");
        // GwSilent's server address has no route, so this first connect ends in error.
        await State(run, "error", GwSilent);
        // The API hears of the failed gateway and recommends another, which replaces the one asked.
        run.Send("connect", "openvpn", GwSilent, "false");
        // The second connect asks for GwSilent, but the statuses name Gw1, the gateway the API
        // recommended instead.
        await State(run, "connecting", Gw1);
        await State(run, "connected", Gw1);
        run.Send("disconnect");
        await run.App.Until("connectionStatusUpdate;;disconnected;");
        // The success cleared the list: the gateway is asked for again.
        run.Send("connect", "openvpn", GwSilent, "false");
        // After the successful connect, GwSilent is asked for again and fails again.
        await State(run, "connecting", GwSilent);
        await State(run, "error", GwSilent);
    }

    [Fact]
    public async Task ATunnelSubnetOverTheLocalNetworkIsASubnetConflict()
    {
        var gateway = Path.Combine(lab.State, "gw1", "gateway.json");
        var original = File.ReadAllText(gateway);
        try
        {
            // The tunnel's addresses are handed out from the network the gateway is reached through.
            File.WriteAllText(gateway, original.Replace("10.208.1.1", "172.30.1.1"));
            await using var run = await SignedIn();
            run.Send("connect", "openvpn", Gw1, "false");
            await State(run, "subnet-conflict", Gw1);
        }
        finally
        {
            File.WriteAllText(gateway, original);
        }
    }

    [Fact]
    public async Task ADisconnectRightAfterAReconnectWins()
    {
        await using var run = await SignedIn();
        await Connected(run, Gw1);
        // The reconnect and the disconnect are sent back to back, with no wait in between.
        run.Send("reconnect", "openvpn", Gw2, "false");
        run.Send("disconnect");
        await run.App.Until("connectionStatusUpdate;;disconnected;");
        await NoTunnel();
        // The 3 s wait gives a reconnect that is still in flight time to bring a tunnel back; tun0
        // must still be absent after it.
        await Task.Delay(3000);
        Assert.Null(Tunnel());
    }

    [Fact]
    public async Task ASwitchToAGatewayThatNeverAnswersEndsInError()
    {
        await using var run = await SignedIn();
        await Connected(run, Gw1);
        run.Send("reconnect", "openvpn", GwSilent, "false");
        await State(run, "reconnecting", GwSilent);
        // A server that never answers gets 120 s, twice the default wait, to end in error.
        await State(run, "error", GwSilent, 120000);
        // The old gw1 tunnel is gone as well, so a failed switch leaves no tunnel at all.
        Assert.Null(Tunnel());
    }
}
