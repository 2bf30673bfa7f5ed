/*
 * Manages the VPN connection lifecycle for named agents: connecting, switching gateways,
 * reconnecting after wake, disconnecting and entering sleep mode, plus device access logging and
 * certificate install. Each connect path finds the agent in _agents by name, fetches a config
 * through GetConfigs, hands it to VpnManager via ConnectFunction, and reports progress through a
 * sendMessage callback taking a status string, the agent name and a gateway id. ConnectionStatus
 * on VpnManager is the shared state that every path reads and writes. Connect,
 * ReconnectToOtherGateway and Disconnect run one at a time on _connectionGate. Disconnect and
 * EnterSleepMode cancel the three cancellation sources before taking the gate, so in-flight work
 * unwinds and releases it. The repository keeps the last agent and gateway, the failed-gateway
 * list and the persistent flag across calls.
 */
using TordeTra.Shared;
using TordeTra.Shared.API;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Proto.Boundary;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain;

namespace MireZa.TordeTra.Services.Proto.Service;

public class ProtoService
{
    /// <summary>
    /// Raised whenever VpnManager raises its own OnTokenExpired, through the handler attached in
    /// the constructor.
    /// </summary>
    public event Action OnTokenExpired;
    
    private readonly Logger _logger;
    private readonly ProtoRepository _connectionRepository;
    private readonly WebApiCertificateClient _webApiCertificateClient;
    private readonly WebApiConfigClient _webApiConfigClient;
    private readonly WebApiSlotsClient _webApiSlotsClient;
    private readonly WebApiDeviceAccessLogClient _webApiDeviceAccessLogClient;
    private readonly CertificateInstaller _certificateInstaller;
    private readonly InternetConnection _internetConnection;
    private readonly VpnManager _vpnManager;
    /// <summary>
    /// Agents are matched by Name. Each connect path loops over every match, so two agents with the
    /// same name would each be tried in turn.
    /// </summary>
    private readonly IAgent[] _agents;
    /// <summary>
    /// Token for the current gateway switch and its background retry loop. It is replaced at each
    /// new switch and cancelled by Disconnect and EnterSleepMode.
    /// </summary>
    private CancellationTokenSource _switchCts;
    /// <summary>
    /// Null while no wake reconnect is pending. It is set and cleared only with
    /// Interlocked.CompareExchange, so at most one wake task owns a source at a time.
    /// </summary>
    private CancellationTokenSource _wakeCts;
    /// <summary>
    /// Scope of the latest Connect or PersistentConnect attempt, swapped in by BeginConnectScope.
    /// </summary>
    private CancellationTokenSource _connectCts;
    /// <summary>
    /// One-permit gate held by Connect, ReconnectToOtherGateway and Disconnect. PersistentConnect,
    /// the wake task and the switch retry loop do not take it.
    /// </summary>
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    
    

    public ProtoService(Logger logger, ProtoRepository connectionRepository,
        WebApiCertificateClient webApiCertificateClient, WebApiConfigClient webApiConfigClient,
        WebApiSlotsClient webApiSlotsClient, WebApiDeviceAccessLogClient webApiDeviceAccessLogClient,
        VpnManager vpnManager, IAgent[] agents, CertificateInstaller certificateInstaller, InternetConnection internetConnection)
    {
        _logger = logger;
        _connectionRepository = connectionRepository;
        _webApiCertificateClient = webApiCertificateClient;
        _webApiDeviceAccessLogClient = webApiDeviceAccessLogClient;
        _webApiConfigClient = webApiConfigClient;
        _webApiSlotsClient = webApiSlotsClient;
        _vpnManager = vpnManager;
        _agents = agents;
        _certificateInstaller = certificateInstaller;
        _internetConnection = internetConnection;


        // The lambda reads OnTokenExpired when it fires, not when it is attached, so subscribers
        // added after construction are still reached.
        _vpnManager.OnTokenExpired += () => { OnTokenExpired?.Invoke(); };
    }
    
    public void SetDeviceInfo(string appVersion, string deviceUUID, string os)
    {
        // The device UUID goes only to the access-log client; the app version and OS go only to
        // VpnManager.
        _webApiDeviceAccessLogClient.SetDeviceInfo(deviceUUID);
        _vpnManager.SetDeviceInfo(appVersion, os);
    }

    /// <summary>
    /// Installs a fresh source atomically and cancels whichever one it replaced. A newer connect
    /// therefore aborts an older one still waiting on its token. A source disposed elsewhere is
    /// tolerated by swallowing ObjectDisposedException.
    /// </summary>
    private CancellationToken BeginConnectScope()
    {
        var scope = new CancellationTokenSource();
        var previous = Interlocked.Exchange(ref _connectCts, scope);
        try { previous?.Cancel(); } catch (ObjectDisposedException) { }
        return scope.Token;
    }

    /// <summary>
    /// Reconnects to the agent and gateway stored in the repository; the wake task calls this. It
    /// does not wait on _connectionGate, and it returns without any message when a connect or
    /// reconnect is already running.
    /// </summary>
    public async Task PersistentConnect(Func<string, string, string, bool> sendMessage)
    {
        // Index 0 holds the agent name and index 1 the gateway id, the same order
        // SetConnectionData writes them.
        var connectionData = _connectionRepository.GetConnectionData();

        if (_vpnManager.ConnectionStatus == ConnectionStatus.Connected) 
        {
            _logger.Info("Already connected");
            // This branch sends an empty gateway id, unlike every other message in this method.
            sendMessage("already-connected", connectionData[0], "");
        }
        else if (_vpnManager.ConnectionStatus is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
        {
            _logger.Info("Connect already in progress - skipping persistent connect");
        }
        else
        {
            string agentName = connectionData[0];
            string gatewayUUID = connectionData[1];
            // The scope starts before the internet check, so even the offline branch cancels any
            // older connect attempt.
            CancellationToken persistentToken = BeginConnectScope();

            if (await _internetConnection.InternetConnectionStatus())
            {
                try
                {
                    _vpnManager.ConnectionStatus = ConnectionStatus.Connecting;

                    sendMessage("connecting", agentName, gatewayUUID);
                    var find = false;
                    foreach (var agent in _agents.Where(agent => agent.Name == agentName))
                    {
                        find = true;
                        // ignoreMfa is true, so an MFA challenge on the first config request makes
                        // GetConfigs fetch an OR token and retry instead of throwing.
                        var config = await GetConfigs(agent.ApiName, gatewayUUID, true);
                        // With recordFailures set, a failed connect adds this gateway to the
                        // failed list, which the next GetConfigs call sends to the API.
                        var connect = await ConnectFunction(agent, config, gatewayUUID, sendMessage, persistentToken, recordFailures: true);
                        if (connect)
                        {
                            // ConnectFunction has already stored this same pair on success.
                            _connectionRepository.SetConnectionData(agent.Name, gatewayUUID);
                            sendMessage("connected", connectionData[0], gatewayUUID);
                        }
                        else
                        {
                            _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                            sendMessage("error", connectionData[0], gatewayUUID);
                        }
                    }

                    if (!find)
                    {
                        _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                        sendMessage("error", connectionData[0], gatewayUUID);
                    }
                }
                catch (OperationCanceledException) when (persistentToken.IsCancellationRequested)
                {
                    _logger.Info("Persistent connect cancelled");
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("disconnected", connectionData[0], gatewayUUID);
                }
                catch (NoSlotAvailableException ex)
                {
                    _logger.Info(ex);
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("disconnected", connectionData[0], gatewayUUID);
                }
                catch (SubnetConflictException ex)
                {
                    _logger.Info(ex.Message);
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("subnet-conflict", connectionData[0], gatewayUUID);
                }
                catch (Exception ex)
                {
                    _logger.Info(ex);
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("error", connectionData[0], gatewayUUID);
                }
            }
            else
            {
                _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                sendMessage("error", connectionData[0], gatewayUUID);
            }
        }
    }

    /// <summary>
    /// Exceptions that ConnectCore rethrows, namely SlotsRequiredException and
    /// NoSlotAvailableException, reach the caller only after the finally block has released the
    /// gate.
    /// </summary>
    public async Task Connect(string agentName, string gatewayUUID, Func<string, string, string, bool> sendMessage, string? otp = null, string? replaceDeviceId = null)
    {
        await _connectionGate.WaitAsync();
        try
        {
            await ConnectCore(agentName, gatewayUUID, sendMessage, otp, replaceDeviceId);
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    /// <summary>
    /// Dispatches on the current status. Connected answers "already-connected" and Reconnecting
    /// answers "reconnecting". Connecting is only logged, with no message to the caller. Only
    /// Disconnected, or any other status, starts a new attempt.
    /// </summary>
    private async Task ConnectCore(string agentName, string gatewayUUID, Func<string, string, string, bool> sendMessage, string? otp = null, string? replaceDeviceId = null)
    {
        if (_vpnManager.ConnectionStatus == ConnectionStatus.Connected) 
        {
            _logger.Info("Already connected");
            sendMessage("already-connected", agentName, gatewayUUID);
        } 
        else if (_vpnManager.ConnectionStatus == ConnectionStatus.Reconnecting)
        {
            sendMessage("reconnecting", agentName, gatewayUUID);
        } 
        else if (_vpnManager.ConnectionStatus == ConnectionStatus.Connecting)
        {
            _logger.Info("Already connecting");
        } 
        else 
        {
            CancellationToken connectToken = BeginConnectScope();

            if (await _internetConnection.InternetConnectionStatus())
            {
                // Set before the try so that every catch below can return the status to
                // Disconnected.
                _vpnManager.ConnectionStatus = ConnectionStatus.Connecting;
                try
                {
                    var find = false;
                    foreach (var agent in _agents.Where(agent => agent.Name == agentName))
                    {
                        find = true;
                        // The slot check runs only when no replaceDeviceId is given. With one, the
                        // call goes straight to GetConfigs, which forwards it to the config
                        // request.
                        if (replaceDeviceId == null)
                        {
                            var availability = await _webApiSlotsClient.GetSlotAvailability();
                            _logger.Debug($"Slot availability: available={availability.Available}, connectedSlots={availability.ConnectedSlots.Count}");
                            // The exception carries the list of connected slots. The handler below
                            // resets the status, sends "disconnected" and rethrows it, so the
                            // caller receives that list.
                            if (!availability.Available)
                                throw new SlotsRequiredException(availability.ConnectedSlots);
                        }

                        // ignoreMfa is false here, so an MFA challenge reaches the "mfarequired"
                        // handler. otp carries the code on a later call after the user enters it.
                        var config = await GetConfigs(agent.ApiName, gatewayUUID, false, otp: otp, replaceDeviceId: replaceDeviceId);
                        // The API may recommend another gateway. For example, if "A" is requested
                        // and RecommendedGatewayId is "B", then "connecting", "connected" and the
                        // stored record use "B", while failure messages below still carry "A".
                        var gatewayToSend = gatewayUUID;
                        if (config.RecommendedGatewayId != null)
                        {
                            gatewayToSend = config.RecommendedGatewayId;
                        }

                        sendMessage("connecting", agentName, gatewayToSend);
                        var connect = await ConnectFunction(agent, config, gatewayToSend, sendMessage, connectToken, recordFailures: true);
                        if (connect)
                        {
                            sendMessage("connected", agentName, gatewayToSend);
                        }
                        else
                        {
                            _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                            sendMessage("error", agentName, gatewayUUID);
                        }
                    }

                    if (!find)
                    {
                        _logger.Debug("Cant find agent");
                        _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                        sendMessage("error", agentName, gatewayUUID);
                    }
                }
                catch (SlotsRequiredException)
                {
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("disconnected", agentName, gatewayUUID);
                    throw;
                }
                catch (NoSlotAvailableException)
                {
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("disconnected", agentName, gatewayUUID);
                    throw;
                }
                catch (MfaRequiredException)
                {
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("mfarequired", agentName, gatewayUUID);
                }
                catch (MfaCodeForbiddenException)
                {
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("mfaforbidden", agentName, gatewayUUID);
                }
                catch (SubnetConflictException ex)
                {
                    _logger.Info(ex.Message);
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("subnet-conflict", agentName, gatewayUUID);
                }
                catch (OperationCanceledException) when (connectToken.IsCancellationRequested)
                {
                    _logger.Info("Connect attempt cancelled");
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("disconnected", agentName, gatewayUUID);
                }
                catch (Exception e)
                {
                    _logger.Info(e);
                    _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                    sendMessage("error", agentName, gatewayUUID);
                }
            }
            else
            {
                _logger.Debug("NoInternet");
                _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                sendMessage("error", agentName, gatewayUUID);
            }
        }
    }

    public async Task ReconnectToOtherGateway(string agentName, string gatewayUUID, Func<string, string, string, bool> sendMessage, bool ignoreMfa, string? otp = null)
    {
        await _connectionGate.WaitAsync();
        try
        {
            // Runs under the gate, which is why Disconnect cancels _switchCts before waiting on
            // the gate itself.
            await ReconnectToOtherGatewayCore(agentName, gatewayUUID, sendMessage, ignoreMfa, otp);
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    private async Task ReconnectToOtherGatewayCore(string agentName, string gatewayUUID, Func<string, string, string, bool> sendMessage, bool ignoreMfa, string? otp = null)
    {
        // Switching is allowed only from Connected or Reconnecting. Any other status is answered
        // with "disconnected" and a warning.
        if (_vpnManager.ConnectionStatus == ConnectionStatus.Connected || _vpnManager.ConnectionStatus == ConnectionStatus.Reconnecting)
        {
            // Invalidate any previous switch attempt and start fresh
            _switchCts?.Cancel();
            _switchCts = new CancellationTokenSource();
            var switchToken = _switchCts.Token;

            try
            {
                // WaitAsync ties the wait to switchToken, so a newer switch, Disconnect or sleep
                // can end it even though the internet wait itself takes no token.
                await _internetConnection.WaitUntilInternetIsAvailable(0, 0).WaitAsync(switchToken);
            }
            catch (OperationCanceledException)
            {
                return; // new switch superseded this one
            }
            try
            {
                var find = false;
                // The previously stored pair, used to keep the caller on the old gateway if
                // fetching the new config fails.
                var prev = _connectionRepository.GetConnectionData();
                foreach (var agent in _agents.Where(agent => agent.Name == agentName))
                {
                    find = true;
                    IVPNConfig config;
                    try
                    {
                        config = await GetConfigs(agent.ApiName, gatewayUUID, ignoreMfa, otp);
                    }
                    catch (MfaRequiredException)
                    {
                        throw; // handled by the outer MfaRequiredException handler
                    }
                    catch (MfaCodeForbiddenException)
                    {
                        throw; // handled by the outer MfaCodeForbiddenException handler
                    }
                    catch (Exception ex)
                    {
                        _logger.Info(ex);
                        // If the status is still Connected and an old gateway is stored, the
                        // existing connection is left alone and the caller gets
                        // "gateway-unavailable" with the old id. Otherwise the status drops to
                        // Disconnected. The return skips the agent-not-found check below.
                        if (_vpnManager.ConnectionStatus == ConnectionStatus.Connected && !string.IsNullOrEmpty(prev[1]))
                        {
                            sendMessage("gateway-unavailable", agentName, prev[1]);
                        }
                        else
                        {
                            _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                            sendMessage("error", agentName, gatewayUUID);
                        }
                        return;
                    }

                    var gatewayToSend = gatewayUUID;
                    if (config.RecommendedGatewayId != null)
                    {
                        gatewayToSend = config.RecommendedGatewayId;
                    }

                    // The status changes only after a config was obtained. An MFA exception from
                    // GetConfigs therefore leaves it at Connected or Reconnecting, and the MFA
                    // handlers below do not touch it.
                    _vpnManager.ConnectionStatus = ConnectionStatus.Connecting;
                    sendMessage("connecting", agentName, gatewayToSend);

                    // The old tunnel is torn down before the new connect, so from here on a
                    // failure leaves no connection.
                    await _vpnManager.Disconnect();
                    // recordFailures keeps its false default, so a failed switch does not add the
                    // gateway to the failed list.
                    var connect = await ConnectFunction(agent, config, gatewayToSend, sendMessage, switchToken);
                    if (connect)
                    {
                        sendMessage("connected", agentName, gatewayToSend);
                    }
                    else
                    {
                        // On failure this method returns while a background loop keeps retrying.
                        // The loop shares the switch source, so the next switch, Disconnect or
                        // sleep stops it.
                        StartSwitchRetryLoop(agent, gatewayToSend, ignoreMfa, otp, sendMessage, _switchCts.Token);
                    }
                }

                if (!find)
                {
                    sendMessage("error", agentName, gatewayUUID);
                }
            }
            catch (MfaRequiredException)
            {
                sendMessage("mfarequired", agentName, gatewayUUID);
            }
            catch (MfaCodeForbiddenException)
            {
                sendMessage("mfaforbidden", agentName, gatewayUUID);
            }
            catch (NoSlotAvailableException)
            {
                _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                sendMessage("disconnected", agentName, gatewayUUID);
                throw;
            }
            catch (SubnetConflictException ex)
            {
                _logger.Info(ex.Message);
                _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                sendMessage("subnet-conflict", agentName, gatewayUUID);
            }
            catch (OperationCanceledException) when (switchToken.IsCancellationRequested)
            {
                _logger.Info("Gateway switch cancelled");
                _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                sendMessage("disconnected", agentName, gatewayUUID);
            }
            catch (Exception e)
            {
                _logger.Info(e);
                _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                sendMessage("error", agentName, gatewayUUID);
            }
        } 
        else
        {
            _logger.Warn("BadStatus" + _vpnManager.ConnectionStatus);
            sendMessage("disconnected", agentName, gatewayUUID);
        }
    }

    /// <summary>
    /// Fire-and-forget retry of a failed switch. Each round sets Reconnecting, sends
    /// "reconnecting", waits 5000 ms and waits for internet, then fetches a config and connects.
    /// After the fifth failed round, at least 25 seconds of delays in, the status becomes
    /// Disconnected and "error" is sent.
    /// </summary>
    private void StartSwitchRetryLoop(IAgent agent, string gatewayToSend, bool ignoreMfa, string? otp, Func<string, string, string, bool> sendMessage, CancellationToken token)
    {
        _ = Task.Run(async () =>
        {
            var attempts = 0;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // While the status stays Reconnecting, ConnectCore answers "reconnecting"
                    // instead of starting its own attempt, and ReconnectToOtherGateway is still
                    // accepted.
                    _vpnManager.ConnectionStatus = ConnectionStatus.Reconnecting;
                    sendMessage("reconnecting", agent.Name, gatewayToSend);
                    // Cancellation during the delay throws and lands in the outer empty handler.
                    // The loop then ends with no status change and no message.
                    await Task.Delay(5000, token);

                    await _internetConnection.WaitUntilInternetIsAvailable(0, 0);
                    if (token.IsCancellationRequested) break;

                    try
                    {
                        // The same gateway is retried with the caller's ignoreMfa and otp on every
                        // round.
                        var config = await GetConfigs(agent.ApiName, gatewayToSend, ignoreMfa, otp);
                        if (token.IsCancellationRequested) return;
                        var connect = await ConnectFunction(agent, config, gatewayToSend, sendMessage, token);
                        if (connect)
                        {
                            sendMessage("connected", agent.Name, gatewayToSend);
                            return;
                        }
                    }
                    catch (SubnetConflictException ex)
                    {
                        _logger.Info(ex.Message);
                        _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                        sendMessage("subnet-conflict", agent.Name, gatewayToSend);
                        return;
                    }
                    catch (Exception e)
                    {
                        _logger.Info(e);
                    }

                    // Counts both a false connect result and an exception. For example, three
                    // false results and two exceptions reach 5 and end the loop.
                    attempts++;
                    if (attempts >= 5)
                    {
                        _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
                        sendMessage("error", agent.Name, gatewayToSend);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                _logger.Info(e);
            }
        }, token);
    }

    /// <summary>
    /// Wraps VpnManager.Connect and keeps the repository in step with it. On success it stores the
    /// agent and gateway and clears the failed list. On failure it appends the gateway only when
    /// recordFailures is set and the attempt was not cancelled, so an aborted try never marks a
    /// gateway as failed.
    /// </summary>
    private async Task<bool> ConnectFunction(
        IAgent agent,
        IVPNConfig config,
        string gatewayUUID,
        Func<string, string, string, bool> sendMessage,
        CancellationToken cancellationToken,
        bool recordFailures = false)
    {
        var connect = await _vpnManager.Connect(agent, config, gatewayUUID, sendMessage, cancellationToken);
        if (connect)
        {
            _connectionRepository.SetConnectionData(agent.Name, gatewayUUID);
            _connectionRepository.ClearFailedGateways();
        }
        else if (recordFailures && !cancellationToken.IsCancellationRequested)
        {
            _connectionRepository.AppendFailedGateway(gatewayUUID);
        }
        return connect;
    }

    /// <summary>
    /// Cancels switch, wake and connect work before waiting on the gate. Otherwise it would queue
    /// behind a connect that can hold the gate for the whole attempt.
    /// </summary>
    public async Task Disconnect(Func<string, bool> sendMessage, bool send = true, bool removeData = true)
    {
        _switchCts?.Cancel();   // unblocks any connect currently polling on the session token
        CancelWakeReconnect();  // unblocks a wake loop waiting for internet
        // The connect scope may already be disposed, so that exception is ignored.
        try { _connectCts?.Cancel(); } catch (ObjectDisposedException) { }
        await _connectionGate.WaitAsync();
        try
        {
            await DisconnectCore(sendMessage, send, removeData);
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    private async Task DisconnectCore(Func<string, bool> sendMessage, bool send = true, bool removeData = true)
    {
        // With no stored agent name, it only asks VpnManager to check for an existing connection
        // and reports "disconnected".
        var agentName = _connectionRepository.GetAgentName();

        if (agentName == null || agentName == "")
        {
            await _vpnManager.CheckIfAlreadyCreatedConnection();
            if (send)
                sendMessage("disconnected");
        }
        else
        {
            // With removeData false the stored agent and gateway are kept, so PersistentConnect
            // and IsThereConnectionData still see them afterwards.
            if (removeData)
            {
                _connectionRepository.RemoveConnectionData();
            }

            var find = false;
            foreach (var agent in _agents)
            {
                if (agent.Name == agentName)
                {
                    find = true;
                    // The result of the disconnect is not used; "disconnected" is sent either way.
                    var disconnect = await _vpnManager.Disconnect(agent);

                    if (send)
                        sendMessage("disconnected");
                }
            }

            if (!find)
            {
                // An unknown stored agent is still reported to the caller as "disconnected".
                _logger.Info("NoAgentFoundDisconnect");
                if (send)
                    sendMessage("disconnected");
            }
        }
    }

    /// <summary>
    /// Passes the repository's failed-gateway list with every request. On an MFA challenge with
    /// ignoreMfa set, it fetches an OR token and retries once with it, and any exception from that
    /// retry propagates. Without ignoreMfa the challenge is rethrown.
    /// </summary>
    private async Task<IVPNConfig> GetConfigs(string agentName, string gatewayUUID, bool ignoreMfa, string? otp = null, string? replaceDeviceId = null)
    {
        var failedGateways = _connectionRepository.GetFailedGateways();
        try
        {
            // The fifth argument is null on the first request; only the MFA retry supplies the OR
            // token.
            var config = await _webApiConfigClient.GetConfigs(agentName, gatewayUUID, failedGateways, otp, null, replaceDeviceId);
            if (config.RecommendedGatewayId != null)
                _logger.Debug("Recommended UUID - " + config.RecommendedGatewayId);
            return config;
        }
        catch (MfaRequiredException)
        {
            if (ignoreMfa)
            {
                var orToken = await _webApiConfigClient.GetOrToken();
                return await _webApiConfigClient.GetConfigs(agentName, gatewayUUID, failedGateways, otp, orToken, replaceDeviceId);
            }

            throw;
        }
    }

    /// <summary>
    /// Returns true and puts VpnManager to sleep only when the status ends at Disconnected.
    /// Connected or Connecting gives false. Cancellation is requested without waiting for in-flight
    /// work, so a connect still unwinding can make this return false.
    /// </summary>
    public async Task<bool> EnterSleepMode()
    {
        // Cancel in-flight work so pending connects unwind immediately
        _switchCts?.Cancel();   // unblocks any connect currently polling on the session token
        CancelWakeReconnect();  // unblocks a wake loop waiting for internet
        try { _connectCts?.Cancel(); } catch (ObjectDisposedException) { }

        // A switch/reconnect that was in-flight may have left ConnectionStatus
        // at Reconnecting with no running loop. Force back to Disconnected so
        // sleep mode can still be entered.
        if (_vpnManager.ConnectionStatus == ConnectionStatus.Reconnecting)
        {
            _vpnManager.ConnectionStatus = ConnectionStatus.Disconnected;
        }

        if (_vpnManager.ConnectionStatus == ConnectionStatus.Disconnected)
        {
            await _vpnManager.EnterSleepMode();
            return true;
        }

        return false;
    }

    // Tracked separately from _switchCts so Disconnect()/sleep can cancel the pending loop.
    // Cancelled in EnterSleepMode and Disconnect so stale reconnects don't fire after the user disconnects.

    public bool AwakeFromSleepMode(Func<string, string, string, bool> sendMessage)
    {
        // Schedules a wake reconnect only when the persistent flag is set and the status is
        // Disconnected.
        if (!GetPersistent() || _vpnManager.ConnectionStatus != ConnectionStatus.Disconnected)
            return false;

        var cts = new CancellationTokenSource();
        // The new source is installed only if none is pending. A second call while one is pending
        // disposes its own source and returns false.
        if (Interlocked.CompareExchange(ref _wakeCts, cts, null) != null)
        {
            cts.Dispose();
            _logger.Info("Wake reconnect already pending");
            return false;
        }

        // Waits for internet under the wake token, then runs PersistentConnect. Any exception
        // other than cancellation faults the task, and the attached continuation logs it as a
        // warning.
        _ = Task.Run(async () =>
        {
            try
            {
                await _internetConnection.WaitUntilInternetIsAvailable(0, 0).WaitAsync(cts.Token);
                // Catches a cancel that arrives just as the internet wait completes.
                cts.Token.ThrowIfCancellationRequested();
                // From here the wake token no longer applies. PersistentConnect is stopped through
                // its own connect scope, which Disconnect and EnterSleepMode also cancel.
                await PersistentConnect(sendMessage);
            }
            catch (OperationCanceledException) { _logger.Info("Wake reconnect cancelled"); }
            finally
            {
                // Clears and disposes the source only if it is still this task's one, so a source
                // installed by a later wake call is left in place.
                if (Interlocked.CompareExchange(ref _wakeCts, null, cts) == cts)
                    cts.Dispose();
            }
        }).ContinueWith(t => _logger.Warn($"Wake reconnect task faulted: {t.Exception.GetBaseException()}"), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

        // True means a reconnect was scheduled, not that it succeeded.
        return true;
    }

    /// <summary>
    /// Only cancels the source; disposal belongs to the wake task's finally block, which is why a
    /// disposed source is tolerated here.
    /// </summary>
    private void CancelWakeReconnect()
    {
        try { _wakeCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// An empty gatewayUUID is replaced by the stored gateway. Token errors call logOut and stop.
    /// Any other error is logged and the call is retried exactly once, with the same handling on
    /// the second try. logOut's result is ignored.
    /// </summary>
    public async Task DeviceAccessLog(Func<bool> logOut, string gatewayUUID = "")
    {
        if (gatewayUUID == "")
        {
            var connectionData = _connectionRepository.GetConnectionData();
            gatewayUUID = connectionData[1];
        }

        try
        {
            await _webApiDeviceAccessLogClient.DeviceAccessLog(gatewayUUID);
        }
        catch (RefreshTokenExpiredException)
        {
            logOut();
        }
        catch (NoSuchTokenException)
        {
            logOut();
        }
        catch (Exception e)
        {
            _logger.Debug(e);

            try
            {
                await _webApiDeviceAccessLogClient.DeviceAccessLog(gatewayUUID);
            }
            catch (RefreshTokenExpiredException)
            {
                logOut();
            }
            catch (NoSuchTokenException)
            {
                logOut();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex);
            }
        }
    }

    public ConnectionStatus GetConnectionStatus()
    {
        return _vpnManager.ConnectionStatus;
    }

    public void SetPersistent(bool persistent)
    {
        _connectionRepository.SetPersistent(persistent);
    }

    public bool GetPersistent()
    {
        return _connectionRepository.GetPersistent();
    }

    public async Task InstallCertificate()
    {
        // Exceptions from fetching the certificate propagate to the caller, and nothing is
        // installed.
        var result = await _webApiCertificateClient.GetCertificate();
        _certificateInstaller.Install(result.Certificate);
    }

    public void UninstallCertificate()
    {
        _certificateInstaller.Uninstall();
    }

    public bool IsThereConnectionData()
    {
        // True only when the stored agent name is neither empty nor null. For example, data of ""
        // and "g1" returns false even though a gateway is stored.
        if (_connectionRepository.GetConnectionData()[0] != "" &&
            _connectionRepository.GetConnectionData()[0] != null)
        {
            return true;
        }

        return false;
    }

    public string[] GetConnectionData()
    {
        // Index 0 is the agent name and index 1 the gateway id.
        return _connectionRepository.GetConnectionData();
    }
}
