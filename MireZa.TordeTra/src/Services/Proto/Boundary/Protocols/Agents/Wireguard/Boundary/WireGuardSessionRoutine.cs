/*
 * Keeps a WireGuard tunnel session alive with a background loop. On each ping interval the loop
 * reads traffic statistics and sends the gateway a session ping, or a full session update every
 * Nth tick, and at its own interval it asks the gateway which public IP it sees for the client.
 * Start cancels any earlier loop, loads intervals from the activation result and launches the
 * loop. NotifyUnderlayChanged wakes the loop early and asks for an immediate IP probe with a few
 * retries. Inactivity, a changed IP or a failing send outcome end the loop through
 * TunnelRoutineFailed, which stops the routine and raises OnTunnelFailed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TordeTra.Shared;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary
{
    public class WireGuardSessionRoutine
    {
        private readonly Logger _logger;
        private readonly WireGuardSecureSessionDataSender _secureSessionDataSender;
        private readonly WgGatewayApiClient _gatewayApiClient;
        /// <summary>
        /// Set by Start and refreshed only by an Ok send outcome; Stop sets it to null, which also
        /// turns off the inactivity check.
        /// </summary>
        private DateTime? _timestamp;
        private CancellationTokenSource? _cts;

        private int _inactivityTimeout;
        private int _pingInterval;
        /// <summary>
        /// Ping ticks per full update, computed in Start as update interval divided by ping
        /// interval, e.g. 60 / 5 = 12.
        /// </summary>
        private int _updateEveryNTicks;
        private int _publicIpCheckInterval;
        /// <summary>
        /// Written by NotifyUnderlayChanged on the caller's thread and read by the loop, hence
        /// volatile.
        /// </summary>
        private volatile bool _publicIpCheckRequested;
        private volatile int _publicIpProbeRetries;
        private const int ExpeditedProbeRetries = 3;
        /// <summary>
        /// Completed by NotifyUnderlayChanged to cut the current wait short; the loop replaces it
        /// with a fresh source on every pass.
        /// </summary>
        private volatile TaskCompletionSource<bool>? _wakeSignal;
        /// <summary>
        /// Last value returned by a probe; Start does not reset it, so it carries over into a
        /// restarted loop.
        /// </summary>
        private volatile string? _lastProbeObservedIp;

        public event Action<bool>? OnTunnelFailed;

        private int _consecutiveFailures;
        private int _maxConsecutiveFailures;

        /// <summary>
        /// Client IP sent in every ping and update and compared with probe results; seeded from the
        /// activation result and replaced when a probe value is adopted.
        /// </summary>
        public volatile string? publicIpAdress;

        public WireGuardSessionRoutine(Logger logger, WireGuardSecureSessionDataSender secureSessionDataSender, WgGatewayApiClient gatewayApiClient)
        {
            _logger = logger;
            _timestamp = null;
            _cts = null;
            _secureSessionDataSender = secureSessionDataSender;
            _gatewayApiClient = gatewayApiClient;
            _inactivityTimeout = 180;
            _pingInterval = 5;
            _updateEveryNTicks = 12;
            _publicIpCheckInterval = 30;
            _maxConsecutiveFailures = 3;
        }

        public void Start(WireGuardConfig config, WireguardActivationResult activationResult, IWireguardStatistic wireguardStatistic)
        {
            // Cancels any running loop first, so only one loop sends for this instance.
            Stop();

            // The loop is given this source's token, so a later Stop or Start that swaps _cts
            // still cancels exactly this loop.
            var cts = new CancellationTokenSource();
            _cts = cts;
            _timestamp = DateTime.Now;
            _consecutiveFailures = 0;
            _publicIpCheckRequested = false;
            _publicIpProbeRetries = 0;

            _inactivityTimeout = activationResult.InactivityTimeout > 0 ? activationResult.InactivityTimeout : 180;
            _pingInterval = activationResult.SessPingInterval > 0 ? activationResult.SessPingInterval : 5;
            var sessUpdateInterval = activationResult.SessUpdateInterval > 0 ? activationResult.SessUpdateInterval : 60;
            // E.g. update 60 and ping 7 give 8 ticks; an update interval shorter than the ping
            // interval divides to 0 and is clamped to 1, making every tick an update.
            _updateEveryNTicks = Math.Max(1, sessUpdateInterval / _pingInterval);
            _maxConsecutiveFailures = activationResult.SessMaxConsecutiveFailures > 0 ? activationResult.SessMaxConsecutiveFailures : 3;
            _publicIpCheckInterval = activationResult.PublicIpCheckInterval > 0 ? activationResult.PublicIpCheckInterval : 30;

            publicIpAdress = activationResult.ClientPublicIp;

            // Not awaited; the loop runs on the thread pool until cancelled or until it reports
            // failure.
            _ = Task.Run(() => RunLoop(config, activationResult, wireguardStatistic, cts.Token));
        }

        public void Stop()
        {
            // Exchange lets the loop and outside callers both call Stop: only the caller that
            // takes the source cancels and disposes it.
            CancellationTokenSource? cts = Interlocked.Exchange(ref _cts, null);
            if (cts != null)
            {
                cts.Cancel();
                cts.Dispose();
            }
            _timestamp = null;
        }

        public void NotifyUnderlayChanged()
        {
            _publicIpProbeRetries = ExpeditedProbeRetries;
            _publicIpCheckRequested = true;
            // Null-conditional because the loop may not have created a wait yet; TrySetResult
            // ignores a second signal in the same pass.
            _wakeSignal?.TrySetResult(true);
        }

        private async Task RunLoop(
            WireGuardConfig config,
            WireguardActivationResult activationResult,
            IWireguardStatistic wireguardStatistic,
            CancellationToken token)
        {
            // With no baseline IP nothing can be sent or compared, so failure is reported at once.
            if (publicIpAdress == null)
            {
                TunnelRoutineFailed();
                return;
            }

            // MinValue makes the first pass run a probe.
            var lastPublicIpCheck = DateTime.MinValue;
            var tickCount = 0;

            while (!token.IsCancellationRequested)
            {
                // RunContinuationsAsynchronously keeps the loop's continuation off the thread that
                // calls NotifyUnderlayChanged.
                var wake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _wakeSignal = wake;

                // On cancellation the delay completes as cancelled, but WhenAny does not throw, so
                // the check below ends the loop.
                await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(_pingInterval), token), wake.Task);

                if (token.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    if (_publicIpCheckRequested || DateTime.Now - lastPublicIpCheck >= TimeSpan.FromSeconds(_publicIpCheckInterval))
                    {
                        // The flag is read and cleared before the await, so a notification that
                        // arrives during the probe stays set for the next pass.
                        var requested = _publicIpCheckRequested;
                        _publicIpCheckRequested = false;
                        lastPublicIpCheck = DateTime.Now;
                        var ipChanged = await PublicIpChanged(config, activationResult, token);
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        if (ipChanged == true)
                        {
                            TunnelRoutineFailed(true);
                            break;
                        }
                        // Only a failed probe (null) that was requested after an underlay change
                        // is retried on the following passes, e.g. 3 retries allow at most 4
                        // probes; periodic probes are not retried.
                        if (ipChanged == null && requested && _publicIpProbeRetries > 0)
                        {
                            _publicIpProbeRetries--;
                            _publicIpCheckRequested = true;
                        }
                    }

                    // With the defaults of 180 s and 5 s pings, about 36 passes without an Ok
                    // outcome end the session.
                    if (_timestamp != null &&
                        DateTime.Now - _timestamp >= TimeSpan.FromSeconds(_inactivityTimeout))
                    {
                        TunnelRoutineFailed();
                        break;
                    }

                    var statistics = wireguardStatistic.GetStatistics();
                    if (!statistics.HasValue)
                    {
                        _logger.Info("unable to get statistics - can not send session data");
                        // Skipping here leaves _timestamp untouched, so persistent stats failures
                        // still end in the inactivity timeout above; this pass sends nothing.
                        continue; // unable to get stats
                    }

                    _logger.Debug("Public IP adress: " + publicIpAdress);

                    // With 12 ticks per update, passes 1 to 11 send pings and pass 12 sends an
                    // update, then the count restarts.
                    var isUpdate = ++tickCount >= _updateEveryNTicks;
                    if (isUpdate)
                    {
                        tickCount = 0;
                    }

                    var outcome = isUpdate
                        ? await _secureSessionDataSender.SendSessionUpdate(
                            publicIpAdress, config.GwID, activationResult.WgmPort, config.GwPrivateIp, statistics.Value.BytesReceived, statistics.Value.BytesSent)
                        : await _secureSessionDataSender.SendSessionPing(
                            publicIpAdress, config.GwID, activationResult.WgmPort, config.GwPrivateIp, statistics.Value.BytesReceived, statistics.Value.BytesSent);

                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    var step = HandleOutcome(outcome);
                    if (step == SessionStep.Reconnect)
                    {
                        TunnelRoutineFailed();
                        break;
                    }
                    if (step == SessionStep.ReconnectIpChanged)
                    {
                        TunnelRoutineFailed(true);
                        break;
                    }
                }
                catch (Exception e)
                {
                    // The loop continues after a logged exception; it neither counts toward
                    // consecutive failures nor refreshes the timestamp.
                    _logger.Info("Exception during session routine");
                    _logger.Info(e);
                }
            }
        }

        private enum SessionStep
        {
            Continue,
            Reconnect,
            ReconnectIpChanged
        }

        /// <summary>
        /// Maps a send outcome to the loop's next step: Ok refreshes liveness, gateway-side session
        /// errors reconnect, and transient errors reconnect only after repeated failures.
        /// </summary>
        private SessionStep HandleOutcome(WireGuardSessionOutcome outcome)
        {
            switch (outcome)
            {
                case WireGuardSessionOutcome.Ok:
                    _timestamp = DateTime.Now;
                    _consecutiveFailures = 0;
                    return SessionStep.Continue;

                case WireGuardSessionOutcome.PeerNotFound:
                case WireGuardSessionOutcome.SessionMissing:
                case WireGuardSessionOutcome.DeviceMismatch:
                    return SessionStep.Reconnect;

                case WireGuardSessionOutcome.IpMismatch:
                    return SessionStep.ReconnectIpChanged;

                case WireGuardSessionOutcome.Timeout:
                case WireGuardSessionOutcome.TransportError:
                case WireGuardSessionOutcome.InvalidState:
                    // E.g. with a maximum of 3, two timeouts in a row continue and a third
                    // reconnects; an Ok in between resets the count.
                    if (++_consecutiveFailures >= _maxConsecutiveFailures)
                    {
                        return SessionStep.Reconnect;
                    }
                    return SessionStep.Continue;

                // Unlisted outcomes reconnect.
                default:
                    return SessionStep.Reconnect;
            }
        }

        /// <summary>
        /// Returns true for a newly reported public IP, false when unchanged, unverifiable, ignored
        /// or adopted, and null when the probe itself returned nothing.
        /// </summary>
        private async Task<bool?> PublicIpChanged(
            WireGuardConfig config,
            WireguardActivationResult activationResult,
            CancellationToken token)
        {
            // bez short certu (starý server nebo degradovaný build) tenhle dotaz nepůjde přesně ověřit -
            // bez změny do toku se počká na přirozený restart od serveru
            if (config.UserCertificate == null || config.UserPrivateKey == null || config.TeamCertificate == null)
            {
                return false;
            }

            var observed = await _gatewayApiClient.GetPublicIp(new WgGatewayConnectionParams
            {
                GwPublicIp = config.GwPublicIp,
                WgmPublicPort = activationResult.WgmPublicPort,
                GwId = config.GwID,
                PeerId = config.VpnUsername,
                ActivationId = activationResult.ActivationUuid ?? string.Empty,
                UserCertificatePem = config.UserCertificate,
                UserPrivateKeyPem = config.UserPrivateKey,
                TeamCertificatePem = config.TeamCertificate
            }, token);

            if (observed == null)
            {
                _logger.Info("WG public IP probe failed");
                return null;
            }

            // Private, loopback, link-local, shared-range or non-IPv4 answers are ignored rather
            // than counted as a change.
            if (!IsPublicIp(observed))
            {
                _logger.Debug("WG public IP probe returned non-public address (" + observed + ") - underlay bind likely failed, ignoring");
                return false;
            }

            if (observed == publicIpAdress)
            {
                _logger.Debug("WG public IP probe: unchanged (" + observed + ")");
                _lastProbeObservedIp = observed;
                return false;
            }

            if (observed == _lastProbeObservedIp)
            {
                // dvě sondy v řadě stejná hodnota, která se liší od aktivační - gateway udává skutečnost
                // (NAT / více internetových linek); reconnect by dal stejnou aktivační a cyklus by neměl konec
                _logger.Info($"WG public IP baseline adopted from gateway ({publicIpAdress} -> {observed})");
                publicIpAdress = observed;
                return false;
            }

            // A first differing value is remembered and forces a reconnect; if a later probe sees
            // the same value again, the branch above adopts it instead.
            _lastProbeObservedIp = observed;
            _logger.Info($"WG public IP changed via probe ({publicIpAdress} -> {observed}) - triggering fresh-activation reconnect");
            return true;
        }

        /// <summary>
        /// Accepts only IPv4 addresses outside 0/8, 10/8, 127/8, 169.254/16, 172.16/12, 192.168/16
        /// and 100.64/10; any address that is not IPv4 counts as non-public.
        /// </summary>
        private static bool IsPublicIp(string ip)
        {
            if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            var b = address.GetAddressBytes();
            if (b[0] == 0) return false;
            if (b[0] == 10) return false;
            if (b[0] == 127) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;
            return true;
        }

        private void TunnelRoutineFailed(bool ipChanged = false)
        {
            // Stopping first means the failed loop's token is already cancelled when handlers run,
            // for example if they call Start again.
            Stop();
            OnTunnelFailed?.Invoke(ipChanged);
        }
    }
}
