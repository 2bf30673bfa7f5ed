/*
 * Runs the control exchange with a gateway for one WireGuard session. JSON commands are encrypted
 * with the client-to-server key, wrapped in an envelope and sent as one UDP datagram; replies are
 * decrypted with the server-to-client key. BeginSession must run first, because every Send method
 * fails without sending until security info is stored. A successful session start records the
 * session id and server-side RX/TX baselines, which later ping, update and end messages add to the
 * caller's local counters. Each exchange walks a list of reply timeouts and maps the first decoded
 * reply status to an outcome.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TordeTra.Shared;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

public class WireGuardSecureSessionDataSender
{
    private readonly Logger _logger;
    private readonly IWireGuardSecurity _wgSecurity;
    private string? _sessionId;
    private ulong _baselineRx;
    private ulong _baselineTx;
    private WireGuardSecurityInfo? _securityInfo;
    /// <summary>
    /// Datagrams larger than this are rejected as TransportError before any socket is created.
    /// </summary>
    private readonly int _messageSize = 1400;
    /// <summary>
    /// Default schedule for session start, replaced by BeginSession only when it gets a non-empty
    /// list. If every wait expires, that adds up to 15.5 s before Timeout is returned.
    /// </summary>
    private IReadOnlyList<int> _replyTimeouts = [500, 1_000, 2_000, 4_000, 8_000];
    /// <summary>
    /// Ping and update get two tries, 4 s in total.
    /// </summary>
    private static readonly IReadOnlyList<int> PingUpdateReplyTimeouts = [1_500, 2_500];
    /// <summary>
    /// Session end gets a single 2.5 s try.
    /// </summary>
    private static readonly IReadOnlyList<int> SessionEndReplyTimeouts = [2_500];

    public WireGuardSecureSessionDataSender(IWireGuardSecurity wgSecurity, Logger logger)
    {
        _wgSecurity = wgSecurity;
        _logger = logger;
    }

    public string? GetSessionID() => _sessionId;

    /// <summary>
    /// Derives the transport keys from the preshared key and clears the session id and baselines,
    /// so counters from a previous session are not added to the new one. A null or empty timeout
    /// list keeps whatever schedule was already set, which may come from an earlier session.
    /// </summary>
    public void BeginSession(
        string presharedKeyBase64,
        string activationId,
        string devId,
        string vpnUsername,
        IReadOnlyList<int> replyTimeouts)
    {
        var keys = _wgSecurity.DeriveTransportKeys(presharedKeyBase64);
        _securityInfo = new WireGuardSecurityInfo(
            Username: vpnUsername,
            C2sKey: keys.C2s,
            S2cKey: keys.S2c,
            ActivationId: activationId,
            DevId: devId);

        _replyTimeouts = replyTimeouts is not null && replyTimeouts.Count > 0 ? replyTimeouts : _replyTimeouts;
        _sessionId = null;
        _baselineRx = 0;
        _baselineTx = 0;
    }

    public async Task<bool> SendSessionStart(string publicIpAdress, int gatewayID, int wireguardPort, string gwPrivateIp)
    {
        // Snapshot of the field, so building and exchanging within this call use the same keys
        // even if BeginSession runs meanwhile.
        var securityInfo = _securityInfo;
        if (securityInfo is null)
            return false;

        _logger.Info($"IpAdress: {gwPrivateIp}:{wireguardPort}");

        var datagram = BuildDatagram(
            securityInfo,
            cmd: "sess_start",
            data: new
            {
                gateway_id = gatewayID,
                peer_id = securityInfo.PeerId,
                device_id = securityInfo.DevId,
                ip_address = publicIpAdress
            });

        var sessionStartResult = await ExchangeForOutcome(
            securityInfo,
            datagram,
            isSessionStart: true,
            _replyTimeouts,
            gwPrivateIp,
            wireguardPort);
        // Only Ok counts; PeerNotFound, Timeout and every other outcome yield false.
        return sessionStartResult == WireGuardSessionOutcome.Ok;
    }

    /// <summary>
    /// Counters are included only when both rxBytes and txBytes are given; if either is null, the
    /// message carries identity fields only.
    /// </summary>
    public async Task<bool> SendSessionEnd(
        string publicIpAdress,
        int gatewayID,
        int wireguardPort,
        string gwPrivateIp,
        ulong? rxBytes = null,
        ulong? txBytes = null)
    {
        var securityInfo = _securityInfo;
        if (securityInfo is null)
            return false;

        // Example: a start baseline of 1000 plus a local rxBytes of 250 sends rx_bytes 1250. The
        // object cast gives both anonymous shapes a common type.
        var data = rxBytes.HasValue && txBytes.HasValue
            ? new
            {
                gateway_id = gatewayID,
                peer_id = securityInfo.PeerId,
                device_id = securityInfo.DevId,
                ip_address = publicIpAdress,
                rx_bytes = _baselineRx + rxBytes.Value,
                tx_bytes = _baselineTx + txBytes.Value
            }
            : (object)new
            {
                gateway_id = gatewayID,
                peer_id = securityInfo.PeerId,
                device_id = securityInfo.DevId,
                ip_address = publicIpAdress
            };

        var datagram = BuildDatagram(securityInfo, "sess_end", data);
        var sessionEndResult = await ExchangeForOutcome(
            securityInfo,
            datagram,
            isSessionStart: false,
            SessionEndReplyTimeouts,
            gwPrivateIp,
            wireguardPort);
        return sessionEndResult == WireGuardSessionOutcome.Ok;
    }

    /// <summary>
    /// Returns the raw outcome so the caller can react to PeerNotFound or SessionMissing; before
    /// BeginSession it returns TransportError.
    /// </summary>
    public async Task<WireGuardSessionOutcome> SendSessionPing(
        string publicIpAdress,
        int gatewayID,
        int wireguardPort,
        string gwPrivateIp,
        ulong rxBytes,
        ulong txBytes)
    {
        var securityInfo = _securityInfo;
        if (securityInfo is null)
            return WireGuardSessionOutcome.TransportError;

        _logger.Debug($"IpAdress: {gwPrivateIp}:{wireguardPort}");

        var datagram = BuildDatagram(
            securityInfo,
            cmd: "sess_ping",
            data: new
            {
                gateway_id = gatewayID,
                peer_id = securityInfo.PeerId,
                device_id = securityInfo.DevId,
                ip_address = publicIpAdress,
                rx_bytes = _baselineRx + rxBytes,
                tx_bytes = _baselineTx + txBytes
            });

        return await ExchangeForOutcome(
            securityInfo,
            datagram,
            isSessionStart: false,
            PingUpdateReplyTimeouts,
            gwPrivateIp,
            wireguardPort);
    }

    /// <summary>
    /// Same message shape and timeouts as the ping; only the cmd string differs.
    /// </summary>
    public async Task<WireGuardSessionOutcome> SendSessionUpdate(
        string publicIpAdress,
        int gatewayID,
        int wireguardPort,
        string gwPrivateIp,
        ulong rxBytes,
        ulong txBytes)
    {
        var securityInfo = _securityInfo;
        if (securityInfo is null)
            return WireGuardSessionOutcome.TransportError;

        _logger.Debug($"IpAdress: {gwPrivateIp}:{wireguardPort}");

        var datagram = BuildDatagram(
            securityInfo,
            cmd: "sess_update",
            data: new
            {
                gateway_id = gatewayID,
                peer_id = securityInfo.PeerId,
                device_id = securityInfo.DevId,
                ip_address = publicIpAdress,
                rx_bytes = _baselineRx + rxBytes,
                tx_bytes = _baselineTx + txBytes
            });

        return await ExchangeForOutcome(
            securityInfo,
            datagram,
            isSessionStart: false,
            PingUpdateReplyTimeouts,
            gwPrivateIp,
            wireguardPort);
    }

    /// <summary>
    /// Serializes {cseq, cmd, data}, logs it with emails masked, encrypts it with the C2s key,
    /// wraps it with the activation id and returns the UTF-8 bytes.
    /// </summary>
    private byte[] BuildDatagram(WireGuardSecurityInfo securityInfo, string cmd, object data)
    {
        var payload = new
        {
            cseq = 2,
            cmd,
            data
        };

        var payloadJson = JsonSerializer.Serialize(payload);
        _logger.Debug($"Send: {LogMask.Emails(payloadJson)}");
        var encryptedPayload = _wgSecurity.EncryptMessage(securityInfo.C2sKey, payloadJson);

        var message = WireGuardTransportEnvelope.Wrap(1, securityInfo.ActivationId, encryptedPayload);

        return Encoding.UTF8.GetBytes(message);
    }

    private async Task<WireGuardSessionOutcome> ExchangeForOutcome(
        WireGuardSecurityInfo securityInfo,
        byte[] datagram,
        bool isSessionStart,
        IReadOnlyList<int> timeouts,
        string gwPrivateIp,
        int wireguardPort)
    {
        if (datagram.Length > _messageSize)
            return WireGuardSessionOutcome.TransportError;

        // One sender serves every retry of this exchange, and each retry resends the same datagram
        // bytes.
        var udpSender = CreateUdpSender(gwPrivateIp, wireguardPort);
        foreach (var replyTimeout in timeouts)
        {
            try
            {
                var responseDatagram = await udpSender.SendAndReceive(
                    datagram,
                    TimeSpan.FromMilliseconds(replyTimeout));

                var responseEnvelopeUtf8 = Encoding.UTF8.GetString(responseDatagram);
                var encryptedPayload = WireGuardTransportEnvelope.Unwrap(responseEnvelopeUtf8);

                var responseJson = _wgSecurity.DecryptMessage(securityInfo.S2cKey, encryptedPayload);
                _logger.Debug($"Received: {LogMask.Emails(responseJson)}");

                var response = JsonSerializer.Deserialize<WireGuardSessionResponse>(responseJson);
                // A reply that deserializes to null ends the exchange at once, without trying the
                // remaining timeouts.
                if (response is null)
                    return WireGuardSessionOutcome.TransportError;

                var outcome = MapOutcome(response.Status);

                // The baselines are set only by a successful start; missing reply data leaves the
                // id null and both baselines 0.
                if (isSessionStart && outcome == WireGuardSessionOutcome.Ok)
                {
                    _sessionId = response.Data?.SessId;
                    _baselineRx = response.Data?.SessRx ?? 0;
                    _baselineTx = response.Data?.SessTx ?? 0;
                    _logger.Info($"Session counters baseline from WGM: RX={_baselineRx}, TX={_baselineTx}");
                }

                // Any decoded reply, even a non-Ok status, ends the loop; only missing replies and
                // exceptions move on to the next timeout.
                return outcome;
            }
            catch (OperationCanceledException)
            {
                _logger.Info($"No response received within {replyTimeout} ms");
            }
            catch (SocketException se)
            {
                _logger.Info($"Transient transport error, retrying: {se.SocketErrorCode}");
            }
            catch (Exception e)
            {
                // Decryption, envelope and JSON failures are also retried with the next timeout.
                _logger.Info("Failed to handle WireGuard session response");
                _logger.Info(e);
            }
        }

        // Reached once every timeout has been used without a decoded reply. Example: a ping with
        // no answer returns Timeout after 1.5 s plus 2.5 s.
        return WireGuardSessionOutcome.Timeout;
    }

    private IWireGuardUdpSender CreateUdpSender(string gwPrivateIp, int wireguardPort)
    {
        return new WireGuardUdpSender(_logger, gwPrivateIp, wireguardPort);
    }

    /// <summary>
    /// Matching ignores case, so "OK" maps to Ok; a null status maps to TransportError and any
    /// unrecognised string to InvalidState.
    /// </summary>
    private static WireGuardSessionOutcome MapOutcome(string? status) => status?.ToLowerInvariant() switch
    {
        "ok" => WireGuardSessionOutcome.Ok,
        "peer_not_found" => WireGuardSessionOutcome.PeerNotFound,
        "session_missing" => WireGuardSessionOutcome.SessionMissing,
        "device_mismatch" => WireGuardSessionOutcome.DeviceMismatch,
        "ip_mismatch" => WireGuardSessionOutcome.IpMismatch,
        null => WireGuardSessionOutcome.TransportError,
        _ => WireGuardSessionOutcome.InvalidState,
    };
}
