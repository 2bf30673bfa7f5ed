/*
 * Tests the WireGuard agent's parts without a tunnel: WireGuardAllowedIpsCalculator on CIDR lists,
 * WireGuardSecureSessionDataSender against a SessionGateway on loopback, and
 * WireGuardSessionRoutine's reaction to each reply status and to missing statistics.
 * SessionGateway decrypts every datagram with the client-to-server key derived from a fixed PSK
 * and records its JSON. It answers each one with a single fixed status and session counters,
 * encrypted with the server-to-client key. Sender() begins a session with the same PSK and
 * activation id, so both sides derive the same keys.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using TordeTra.Shared;

namespace TordeTra.Tests.MireZa;

/// <summary>The rules the WireGuard agent rests on: AllowedIPs, the session exchange and its outcomes.</summary>
public class WireGuardRuleTests
{
    /// <summary>
    /// Internal so that SessionGateway can hand it to the senders it creates.
    /// </summary>
    internal static readonly Logger Log = new ServiceLogger("WG_", "logs", Path.GetTempPath());

    [Theory]
    [InlineData("10.0.0.0/24", "10.0.0.128/25", "10.0.0.0/25")]
    [InlineData("10.0.0.0/30", "10.0.0.1", "10.0.0.0/32,10.0.0.2/31")]
    [InlineData("10.0.0.5/24", "", "10.0.0.0/24")]
    [InlineData("10.1.0.0/16", "10.0.0.0/8", "")]
    [InlineData("10.0.0.0/8,10.1.0.0/16,bogus", "192.168.0.0/16", "10.0.0.0/8")]
    [InlineData("fd00::/127,10.9.0.0/31", "fd00::1,10.9.0.1/32", "10.9.0.0/32,fd00::/128")]
    public void AllowedIpsAreTheAllowedCidrsMinusTheDisallowed(string allowed, string disallowed, string expected)
    {
        var calculator = new WireGuardAllowedIpsCalculator();
        // Only the disallowed list drops empty entries, so "" there means nothing is removed.
        Assert.Equal(expected, calculator.Calculate(allowed.Split(','), disallowed.Split(',', StringSplitOptions.RemoveEmptyEntries)));
    }

    [Fact]
    public async Task SessionStartTakesTheGatewaysCountersAndRefusesATamperedReply()
    {
        using var gateway = new SessionGateway("ok");
        var sender = gateway.Sender();
        // A successful start returns true and keeps the sess_id of the reply, sess-1.
        Assert.True(await sender.SendSessionStart("203.0.113.7", 7, gateway.Port, "127.0.0.1"));
        Assert.Equal("sess-1", sender.GetSessionID());
        Assert.Equal("sess_start", (string?)gateway.Received[0]["cmd"]);
        Assert.Equal("peer-1", (string?)gateway.Received[0]["data"]!["peer_id"]);
        // The gateway's counters are the baseline the next ping adds to.
        await sender.SendSessionPing("203.0.113.7", 7, gateway.Port, "127.0.0.1", 10, 20);
        // rx_bytes is 15: the sess_rx of 5 from the start reply plus the 10 bytes received passed
        // to the ping.
        Assert.Equal(15ul, (ulong)gateway.Received[1]["data"]!["rx_bytes"]!);

        gateway.Tamper = true;
        // With the last byte of the encrypted reply flipped, SendSessionEnd returns false.
        Assert.False(await sender.SendSessionEnd("203.0.113.7", 7, gateway.Port, "127.0.0.1", 1, 1));
    }

    /// <summary>
    /// ok never fails within the wait. session_missing, peer_not_found and device_mismatch fail
    /// after the first ping with false, and ip_mismatch with true. Any other status fails with
    /// false only after three pings.
    /// </summary>
    [Theory]
    [InlineData("ok", null, 0)]
    [InlineData("session_missing", false, 1)]
    [InlineData("peer_not_found", false, 1)]
    [InlineData("device_mismatch", false, 1)]
    [InlineData("ip_mismatch", true, 1)]
    [InlineData("something_else", false, 3)]
    public async Task SessionOutcomesDecideTheReconnect(string status, bool? ipChanged, int pingsBeforeFailure)
    {
        using var gateway = new SessionGateway(status);
        var sender = gateway.Sender();
        var routine = new WireGuardSessionRoutine(Log, sender, new WgGatewayApiClient(Log));
        var failed = new TaskCompletionSource<bool>();
        routine.OnTunnelFailed += changed => failed.TrySetResult(changed);

        routine.Start(new WireGuardConfig { GwPrivateIp = "127.0.0.1", GwID = 7, VpnUsername = "peer-1" },
            gateway.Activation(), new Counters());
        // SessPingInterval is 1 s, so 4.5 s leaves room for the three pings of the unknown-status
        // case.
        var outcome = await Task.WhenAny(failed.Task, Task.Delay(4500));
        routine.Stop();

        // null stands for no failure, which is the expected outcome of the ok case.
        Assert.Equal(ipChanged, outcome == failed.Task ? failed.Task.Result : null);
        if (ipChanged != null) Assert.Equal(pingsBeforeFailure, gateway.Received.Count);
    }

    [Fact]
    public async Task StatisticsThatStayUnavailableEndInTheInactivityTimeout()
    {
        using var gateway = new SessionGateway("ok");
        var routine = new WireGuardSessionRoutine(Log, gateway.Sender(), new WgGatewayApiClient(Log));
        var failed = new TaskCompletionSource<bool>();
        routine.OnTunnelFailed += changed => failed.TrySetResult(changed);
        var activation = gateway.Activation();
        // Counters(null) makes the statistics unavailable, and this 2 s timeout then ends the
        // tunnel within the 6 s wait.
        activation.InactivityTimeout = 2;

        routine.Start(new WireGuardConfig { GwPrivateIp = "127.0.0.1", GwID = 7, VpnUsername = "peer-1" }, activation, new Counters(null));
        var outcome = await Task.WhenAny(failed.Task, Task.Delay(6000));
        routine.Stop();

        Assert.Same(failed.Task, outcome);
        Assert.False(failed.Task.Result);
        Assert.Empty(gateway.Received); // nothing to send without statistics
    }

    /// <summary>
    /// Fixed byte counters: (10, 20) by default, or null for statistics that are unavailable.
    /// </summary>
    private class Counters((ulong, ulong)? counters) : IWireguardStatistic
    {
        public Counters() : this((10, 20)) { }
        public (ulong BytesReceived, ulong BytesSent)? GetStatistics() => counters;
    }
}

/// <summary>A gateway's session service on 127.0.0.1 for one activation, answering every message with one status.</summary>
internal sealed class SessionGateway : IDisposable
{
    /// <summary>
    /// The fixed PSK shared by the gateway and Sender(), from which DeriveTransportKeys makes one
    /// key for each direction.
    /// </summary>
    private const string Psk = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=";
    /// <summary>
    /// Port 0 lets the system pick a free loopback port, which Port reads back.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly WireGuardSecurity _security = new();
    public readonly List<JsonNode> Received = new();
    /// <summary>
    /// Volatile because the test sets it while the receive loop reads it on another thread.
    /// </summary>
    public volatile bool Tamper;
    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public SessionGateway(string status)
    {
        // c2s decrypts what the client sends, and s2c encrypts the replies.
        var (c2s, s2c) = _security.DeriveTransportKeys(Psk);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var datagram = await _udp.ReceiveAsync();
                var message = JsonNode.Parse(_security.DecryptMessage(c2s, WireGuardTransportEnvelope.Unwrap(Encoding.UTF8.GetString(datagram.Buffer))))!;
                // The receive loop adds to the list under a lock.
                lock (Received) Received.Add(message);
                // sess_rx 5 is the baseline that the sender adds to later pings, as the 15 checked
                // above shows.
                var reply = _security.EncryptMessage(s2c, "{\"status\":\"" + status + "\",\"data\":{\"sess_id\":\"sess-1\",\"sess_rx\":5,\"sess_tx\":6}}");
                // Flips one bit of the last byte, so the client rejects the reply.
                if (Tamper) reply[^1] ^= 1;
                // Wrapped under the same activation id, act-1, that Sender() and Activation() use.
                await _udp.SendAsync(Encoding.UTF8.GetBytes(WireGuardTransportEnvelope.Wrap(1, "act-1", reply)), datagram.RemoteEndPoint);
            }
        });
    }

    public WireGuardSecureSessionDataSender Sender()
    {
        var sender = new WireGuardSecureSessionDataSender(_security, WireGuardRuleTests.Log);
        // Begins the session with the gateway's PSK and the act-1 activation id, so the sender's
        // keys match the gateway's.
        sender.BeginSession(Psk, "act-1", "device-1", "peer-1", [300, 300]);
        return sender;
    }

    /// <summary>
    /// Points the routine at this gateway's port with act-1, the PSK and a ping interval of 1 s.
    /// </summary>
    public WireguardActivationResult Activation() => new()
    {
        WgpPrivKey = "", WgpPskKey = Psk, WgsPubKey = "", ClientPublicIp = "203.0.113.7", WgmPort = Port,
        ActivationUuid = "act-1", SessPingInterval = 1
    };

    /// <summary>
    /// Disposing the socket stops the gateway from receiving further datagrams.
    /// </summary>
    public void Dispose() => _udp.Dispose();
}
