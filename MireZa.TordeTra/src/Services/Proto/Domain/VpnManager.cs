/*
 * Runs one VPN session at a time. It starts a tunnel through a chosen IAgent, then watches it from
 * a background loop that pings the tunnel and rebuilds it when the tunnel stops answering or the
 * agent reports a failure. Connect, both Disconnect overloads and the checker share
 * _connectionDetails, ConnectionStatus and an epoch counter. A disconnect bumps the epoch and
 * cancels the checker through the session's token source, and Connect compares epochs to drop a
 * tunnel that a disconnect has overtaken. WireGuard is reconnected in place by its agent; the
 * other agents are stopped and connected again in a retry loop.
 */
using TordeTra.Shared;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain.Models;
using MireZa.TordeTra.Services.Proto.Service;
using System.Net.NetworkInformation;

using System.Diagnostics;

namespace MireZa.TordeTra.Services.Proto.Domain
{
    public class VpnManager
    {
        /// <summary>
        /// The delay in ms between successful health checks, set to 10 s in the constructor. It is
        /// also the pause after a successful reconnect.
        /// </summary>
        private int _checkConnectionTime;
        /// <summary>
        /// Only the first entry (5 s) is read here. It is the back-off after a failed reconnect and
        /// the interval passed to WaitUntilInternetIsAvailable.
        /// </summary>
        private int[] _checkInternetTime;

        private readonly Logger _logger;
        private readonly IAgent[] _agents;

        private readonly InternetConnection _internetConnection;

        /// <summary>
        /// Used for every health check; the firstRun flag passed to it marks the first ping after a
        /// connect or reconnect.
        /// </summary>
        private PingAdapter _pingAdapter;
        /// <summary>
        /// Written by Connect, both Disconnect overloads and the checker task.
        /// OnNetworkAddressChanged reads it to decide whether to notify the agent.
        /// </summary>
        public ConnectionStatus ConnectionStatus { get; set; }
        /// <summary>
        /// Raised from the checker after a WireGuard reconnect reports TokenExpired, once the
        /// session has been disconnected.
        /// </summary>
        public event Action? OnTokenExpired;


        private string _appVersion = "Unknown";
        private string _osRelease = "Unknown";



        /// <summary>
        /// The current session, or null after a disconnect. EnterSleepMode leaves a fresh copy here
        /// with no checker attached, and the next Connect replaces it.
        /// </summary>
        private ConnectionDetails? _connectionDetails;

        // Incremented on every disconnect so that a disconnect landing while
        // Connect() is still running makes Connect() tear down the tunnel it
        // brought up instead of leaving it running.
        private int _connectionEpoch;


        /// <summary>
        /// Starts Disconnected with a 10 s check interval. The subscription to the static
        /// NetworkAddressChanged event keeps this instance referenced.
        /// </summary>
        public VpnManager(Logger logger, IAgent[] agents, InternetConnection internetConnection)
        {


            _logger = logger;
            _agents = agents;
            _internetConnection = internetConnection;
            _checkConnectionTime = 10 * 1000;
            _checkInternetTime = new int[] { 5 * 1000, 10 * 1000, 15 * 1000 };
            ConnectionStatus = ConnectionStatus.Disconnected;
            _pingAdapter = new PingAdapter(logger);
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        public void SetDeviceInfo(string appVersion, string osRelease)
        {
            _appVersion = appVersion;
            _osRelease = osRelease;
        }
        /// <summary>
        /// Captures the epoch before any await. On success it releases the previous details, hooks
        /// OnTunnelFailed on the new ones and starts the checker. On failure it sets the status to
        /// Disconnected. It returns the agent's result, or false when a disconnect overtook the
        /// connect.
        /// </summary>
        public async Task<bool> Connect(IAgent agent, IVPNConfig config, string gatewayUUID, Func<string, string, string, bool> sendMessage, CancellationToken cancellationToken)
        {
            int epoch = Volatile.Read(ref _connectionEpoch);

            // A leftover ikev2 or OpenVPN adapter causes that agent's process to be killed. The
            // wait then gives the openvpn process up to 10 s to exit, plus 3 s for cleanup.
            if (await CheckIfAlreadyCreatedConnection())
            {
                await WaitForProcessExit();
            }
            var result = await agent.Connect(config, _osRelease, _appVersion, gatewayUUID, cancellationToken);

            // For example, the epoch is read as 3 and the user disconnects while agent.Connect
            // runs, so the counter becomes 4, or 5 when both overloads run. Since 3 differs, the
            // new tunnel is torn down instead of being left running.
            if (result && epoch != Volatile.Read(ref _connectionEpoch))
            {
                _logger.Info("Connect superseded by disconnect - tearing down tunnel");
                try { await agent.Disconnect(); } catch (Exception ex) { _logger.Debug(ex); }
                ConnectionStatus = ConnectionStatus.Disconnected;
                return false;
            }

            if (result)
            {
                ConnectionStatus = ConnectionStatus.Connected;

                try
                {
                    if (_connectionDetails != null)
                    {
                        // Unhooks the old handler so a failure reported by the old agent can no
                        // longer flag the new session.
                        UnsubscribeTunnelFailed(_connectionDetails);
                        _connectionDetails.Cts.Dispose();
                    }
                }
                catch (Exception e)
                {
                    _logger.Debug(e);
                }

                // The new details carry the token source and wakeup semaphore that the checker and
                // the tunnel-failed handler share.
                _connectionDetails = new ConnectionDetails(agent, config, gatewayUUID, config.InterfaceMetric);
                SubscribeTunnelFailed(_connectionDetails);
                try
                {
                    // Returns immediately; the loop runs on the thread pool until its token is
                    // cancelled.
                    CheckConnection(sendMessage, gatewayUUID, config.ClientPrivateIp, config.GwPrivateIp, config.InterfaceMetric, _connectionDetails.Cts, _connectionDetails.Wakeup);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            }
            else
            {
                ConnectionStatus = ConnectionStatus.Disconnected;
            }
            return result;
        }



        /// <summary>
        /// Bumps the epoch even when there is no session, so a Connect still in progress drops its
        /// tunnel. Returns true when nothing is connected.
        /// </summary>
        public async Task<bool> Disconnect()
        {
            Interlocked.Increment(ref _connectionEpoch);

            if (_connectionDetails != null)
                return await Disconnect(_connectionDetails.Agent);

            return true;
        }
        /// <summary>
        /// The status changes to Disconnecting and the checker is cancelled before the agent stops,
        /// so the checker exits instead of trying to repair the tunnel being dropped. The interface
        /// scan afterwards kills any leftover ikev2 or OpenVPN process. The agent's own result is
        /// returned, while the status always ends as Disconnected.
        /// </summary>
        public async Task<bool> Disconnect(IAgent agent)
        {
            Interlocked.Increment(ref _connectionEpoch);
            ConnectionStatus = ConnectionStatus.Disconnecting;
            EndConnectionCheckerThread();
            bool result = await agent.Disconnect();
            await CheckIfAlreadyCreatedConnection();
            ConnectionStatus = ConnectionStatus.Disconnected;
            return result;
        }
        /// <summary>
        /// The background health loop for one session, bound to its own token source. Each pass
        /// pings up to twice. When the tunnel answers and no forced reconnect is flagged, it waits
        /// on the wakeup semaphore for up to _checkConnectionTime, so a tunnel-failed signal cuts
        /// the wait short. Otherwise it reports progress through sendMessage(status, agentName,
        /// gatewayUUID) and reconnects.
        /// </summary>
        private void CheckConnection(Func<string, string, string, bool> sendMessage, string gatewayUUID, string privateIp, string firstGatewayPrivateIp, int? metric, CancellationTokenSource cts, SemaphoreSlim wakeup)
        {

            Task.Run(async () =>
            {


                bool firstRun = true;
                while (!cts.Token.IsCancellationRequested)
                {
                    ConnectionDetails? details;
                    try
                    {
                        if (cts.Token.IsCancellationRequested) break;

                        bool connection = await _pingAdapter.PingAsync(privateIp, firstGatewayPrivateIp, firstRun, metric);

                        // One lost ping is not enough; a second attempt must also fail before a
                        // reconnect starts.
                        if (!connection && !cts.Token.IsCancellationRequested)
                            connection = await _pingAdapter.PingAsync(privateIp, firstGatewayPrivateIp, firstRun, metric);

                        // Reads the shared field rather than a captured copy, so after a newer
                        // Connect this can be a different session's details.
                        details = _connectionDetails;
                        bool forceReconnect = details != null && Volatile.Read(ref details.ForceReconnect) == 1;

                        // Using continue still ends the loop, because the while condition checks
                        // the same token.
                        if (cts.Token.IsCancellationRequested) continue;

                        if (connection && !forceReconnect)
                        {
                            firstRun = false;
                            await wakeup.WaitAsync(_checkConnectionTime);
                            continue;
                        }

                        _logger.Info(forceReconnect ? "Forced tunnel reconnect requested" : "Tunnel cant be reached");

                        if (details != null && details.Agent != null)
                        {

                            string agentName = details.Agent.Name;

                            // When details.Reconnect is true, this attempt is reported as
                            // connecting and the flag is cleared, so later attempts report
                            // reconnecting.
                            if (!details.Reconnect)
                                sendMessage("reconnecting", agentName, gatewayUUID);
                            else
                            {
                                sendMessage("connecting", agentName, gatewayUUID);
                                details.Reconnect = false;
                            }


                            // WireGuard reconnects inside the running agent, and the outcome
                            // decides the next step. An exception from the agent counts as Retry.
                            if (agentName == "wireguard")
                            {
                                ConnectionStatus = ConnectionStatus.Reconnecting;

                                ReconnectResult reconnectResult;
                                try
                                {
                                    reconnectResult = await details.Agent.Reconnect(cts.Token);
                                }
                                catch (Exception e)
                                {
                                    _logger.Error(e);
                                    reconnectResult = ReconnectResult.Retry;
                                }

                                if (reconnectResult == ReconnectResult.Success)
                                {
                                    ConnectionStatus = ConnectionStatus.Connected;
                                    sendMessage("connected", agentName, gatewayUUID);
                                    Interlocked.Exchange(ref details.ForceReconnect, 0);
                                    await wakeup.WaitAsync(_checkConnectionTime);
                                    continue;
                                }

                                // These outcomes end the session. The disconnect cancels the
                                // current session's token through EndConnectionCheckerThread. The
                                // UI then gets subnet-conflict or disconnected, and TokenExpired
                                // also raises OnTokenExpired.
                                if (reconnectResult is ReconnectResult.TokenExpired
                                    or ReconnectResult.SubnetConflict
                                    or ReconnectResult.NoSlotAvailable or ReconnectResult.Unrecoverable
                                    or ReconnectResult.GatewayUnavailable)
                                {
                                    await Disconnect(details.Agent);
                                    sendMessage(
                                        reconnectResult == ReconnectResult.SubnetConflict ? "subnet-conflict" : "disconnected",
                                        agentName,
                                        gatewayUUID);

                                    if (reconnectResult == ReconnectResult.TokenExpired)
                                        OnTokenExpired?.Invoke();
                                    continue;
                                }

                                // Retry, or any outcome not listed above, waits 5 s and then pings
                                // again.
                                await Task.Delay(_checkInternetTime[0]);
                                continue;
                            }
                            else
                            {
                                // Other agents are rebuilt from scratch. An agent that is still
                                // Connected is stopped first, then the openvpn process is given
                                // time to exit.
                                if (ConnectionStatus == ConnectionStatus.Connected)
                                {
                                    try
                                    {
                                        await details.Agent.Disconnect();
                                    }
                                    catch (Exception e)
                                    {
                                        _logger.Error(e);
                                    }
                                }

                                ConnectionStatus = ConnectionStatus.Reconnecting;


                                await WaitForProcessExit();

                                bool wasConnected = false;
                                // Repeats until a new tunnel answers a ping or the session is
                                // cancelled. Each failed attempt stops the agent, waits for the
                                // process and backs off 5 s, with no limit on the number of
                                // attempts.
                                while (!wasConnected)
                                {
                                    if (cts.Token.IsCancellationRequested)
                                    {
                                        wasConnected = true;
                                        break;
                                    }
                                    // Waits until internet is available, using the 5 s interval,
                                    // before each attempt.
                                    await _internetConnection.WaitUntilInternetIsAvailable(_checkInternetTime[0], 0);
                                    // The agent's return value is ignored; the ping below decides
                                    // whether the attempt succeeded.
                                    await details.Agent.Connect(details.Config, _osRelease, _appVersion, gatewayUUID, cts.Token);
                                    bool pingable = await _pingAdapter.PingAsync(privateIp, firstGatewayPrivateIp, true, metric);
                                    _logger.Debug($"Ping after connection result - {pingable}");
                                    if (pingable)
                                    {
                                        wasConnected = true;
                                        ConnectionStatus = ConnectionStatus.Connected;
                                        sendMessage("connected", agentName, gatewayUUID);
                                        // As for WireGuard, a forced reconnect ends with this
                                        // success (the old process's exit also reports a failure).
                                        Interlocked.Exchange(ref details.ForceReconnect, 0);
                                        await Task.Delay(_checkConnectionTime);
                                    }
                                    else
                                    {
                                        _logger.Debug("Reconnect didnt work out due VPN error");
                                        await details.Agent.Disconnect();
                                        await WaitForProcessExit();
                                        await Task.Delay(_checkInternetTime[0]);
                                    }
                                }

                                continue;
                            }
                        }
                        else
                        {
                            // With no details, any leftover adapter is cleaned up, and the next
                            // pass pings again without waiting.
                            await CheckIfAlreadyCreatedConnection();
                        }
                    }

                    catch (Exception e)
                    {
                        // Any unexpected error ends the session. The current agent is disconnected
                        // if there is one, and "disconnected" is reported either way. A checker
                        // that was cancelled (sleep, disconnect, a new connect) no longer owns the
                        // current details, so it only ends.
                        _logger.Debug(e);
                        if (cts.IsCancellationRequested)
                            break;
                        var current = _connectionDetails;
                        if (current != null && current.Agent != null)
                        {
                            await Disconnect(current.Agent);
                            sendMessage("disconnected", current.Agent.Name, gatewayUUID);
                        }
                        else
                        {
                            // There is no agent to stop, so only the checker state is reset and
                            // the status set to Disconnected.
                            EndConnectionCheckerThread();
                            ConnectionStatus = ConnectionStatus.Disconnected;
                            sendMessage("disconnected", "", gatewayUUID);
                        }
                    }


                }

            }, cts.Token).ContinueWith(t => _logger.Warn("CheckConnection task faulted: " + t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// The copy is built before calling Disconnect because Disconnect sets _connectionDetails
        /// to null. Restoring it afterwards keeps the agent, config, gateway and metric of the
        /// session that was put to sleep, with no checker running. Returns true in every case.
        /// </summary>
        public async Task<bool> EnterSleepMode()
        {
            if (_connectionDetails != null)
            {
                _logger.Debug("Disconnect - entering sleep mode");
                ConnectionDetails reconnectDetails = new ConnectionDetails(_connectionDetails.Agent, _connectionDetails.Config, _connectionDetails.GatewayUUID, _connectionDetails.Metric);
                await Disconnect(_connectionDetails.Agent);
                _connectionDetails = reconnectDetails;
            }
            return true;
        }
        /// <summary>
        /// Unhooks the tunnel-failed handler, cancels the checker's token and clears the session.
        /// Errors are only logged, so callers carry on with the disconnect.
        /// </summary>
        private void EndConnectionCheckerThread()
        {
            try
            {
                if (_connectionDetails != null)
                {
                    UnsubscribeTunnelFailed(_connectionDetails);
                    _connectionDetails.Cts.Cancel();
                }
                _connectionDetails = null;
            }
            catch (Exception e)
            {
                _logger.Debug(e);
            }
        }

        // When the network addresses change, let the active agent react.
        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            ConnectionDetails? details = _connectionDetails;
            // Only a connected session is notified. The agent call runs on the thread pool so the
            // system event handler returns at once, and its errors are only logged.
            if (details == null || ConnectionStatus != ConnectionStatus.Connected) return;

            _ = Task.Run(async () =>
            {
                try
                {
                    await details.Agent.OnNetworkChanged();
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex);
                }
            });
        }

        // When the agent reports a failed tunnel, flag a forced reconnect and
        // wake the connection checker of this connection.
        private void SubscribeTunnelFailed(ConnectionDetails details)
        {
            Action handler = () =>
            {
                // A cancelled session ignores late signals. ForceReconnect makes the next health
                // check reconnect even when the pings succeed.
                if (details.Cts.IsCancellationRequested) return;
                Interlocked.Exchange(ref details.ForceReconnect, 1);
                // Releasing only while the count is 0 keeps the semaphore at 1 or below, so
                // several signals in a row wake the checker once.
                if (details.Wakeup.CurrentCount == 0)
                {
                    try { details.Wakeup.Release(); }
                    catch (Exception ex) { _logger.Debug(ex); }
                }
            };
            details.OnTunnelFailedHandler = handler;
            details.Agent.OnTunnelFailed += handler;
        }

        /// <summary>
        /// Removes the handler stored by SubscribeTunnelFailed; clearing the stored reference makes
        /// a second call do nothing.
        /// </summary>
        private void UnsubscribeTunnelFailed(ConnectionDetails details)
        {
            if (details.OnTunnelFailedHandler != null)
            {
                details.Agent.OnTunnelFailed -= details.OnTunnelFailedHandler;
                details.OnTunnelFailedHandler = null;
            }
        }

        /// <summary>
        /// Polls every 500 ms for up to timeoutMs (10 s by default, 20 checks). As soon as no
        /// process named openvpn remains, it waits a further 3 s and returns. If one is still
        /// running at the timeout, it only logs, and callers continue regardless.
        /// </summary>
        private async Task WaitForProcessExit(int timeoutMs = 10000)
        {
            for (int elapsed = 0, interval = 500; elapsed < timeoutMs; elapsed += interval)
            {
                if (Process.GetProcessesByName("openvpn").Length == 0)
                {
                    _logger.Debug($"OpenVPN process exited after {elapsed}ms, waiting for DCO driver cleanup");
                    await Task.Delay(3000);
                    return;
                }
                await Task.Delay(interval);
            }
            _logger.Warn($"OpenVPN process still running after {timeoutMs}ms, proceeding anyway");
        }
        /// <summary>
        /// Scans interfaces that are Up. A name containing TordeTra-ikev2 selects the ikev2 agent;
        /// tun0, a TAP-Windows adapter or an OpenVPN Data Channel Offload description selects the
        /// agent named openvpn. The first match that has such an agent kills its process and
        /// returns true. Otherwise scanning continues, and no match or any exception returns false.
        /// </summary>
        public async Task<bool> CheckIfAlreadyCreatedConnection()
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface ni in networkInterfaces.Where(x => x.OperationalStatus == OperationalStatus.Up))
                {
                    if (ni.Name.Contains("TordeTra-ikev2"))
                    {
                        foreach (IAgent agent in _agents)
                        {
                            if (agent.Name == "ikev2")
                            {
                                await agent.KillTheProcessIfRuns();
                                return true;
                            }
                        }
                    }
                    else if (ni.Name.Contains("tun0") || ni.Description.Contains("TAP-Windows Adapter") || ni.Description.Contains("OpenVPN Data Channel Offload"))
                    {
                        foreach (IAgent agent in _agents)
                        {
                            if (agent.Name == "openvpn")
                            {
                                await agent.KillTheProcessIfRuns();
                                return true;
                            }
                        }
                    }
                }
                return false;
            }

            catch (Exception e)
            {
                _logger.Debug(e);
                return false;
            }

        }

    }


}
