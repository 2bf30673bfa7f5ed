/*
 * Runs the service side of a named-pipe link with the desktop client app. Start creates a
 * listening pipe through ClientSender and raises two startup events. It then serves one client at
 * a time, and Listening turns each command line it reads into an OnClientMessage event. Replies go
 * out on a second, writable pipe that the client names in its "handshake" command, and the Send
 * methods write ServiceEvent messages to it. After each session both pipes are closed and the
 * listening pipe is created again. Update mode, set through SetUpdateMode, holds back the
 * disconnect events so the VPN connection is kept.
 */
using TordeTra.Shared;
using MireZa.TordeTra.Main.Senders;

namespace MireZa.TordeTra.Messengers
{
    /// <summary>
    /// Command is the event name given to OnClientMessage, which can differ from the word the
    /// client sent ("authorization" becomes "authorize"). Parameters holds the words that follow
    /// the command, or an empty array.
    /// </summary>
    public record ClientMessageEventArgs(string Command, string[] Parameters);

    public class ClientMessenger
    {
        private readonly Logger _logger;
        private readonly ClientSender _clientSender;
        /// <summary>
        /// While true, Stop closes the pipes but skips the "disconnect" event, and a closed session
        /// skips "clientDisconnect", so the VPN connection survives an app update.
        /// </summary>
        private bool _isUpdating;


        /// <summary>
        /// Invoking a multicast Func returns only the last handler's Task, so with several
        /// subscribers only the last one is awaited.
        /// </summary>
        public event Func<ClientMessageEventArgs, Task>? OnClientMessage;

        public ClientMessenger(Logger logger, CmdClient cmdClient, PipeStorage pipeStorage)
        {
            _logger = logger;
            // The ClientSender is created and owned here, and it holds both pipes for the whole
            // life of this messenger.
            _clientSender = new ClientSender(logger, pipeStorage, cmdClient);
            _isUpdating = false;
        }

        public async Task Start(CancellationToken stoppingToken)
        {
            _logger.Info("ClientMessenger starting...");
            // The first pipe is created before the loop, and a failure throws out of Start before
            // any event is raised.
            bool pipeCreating = _clientSender.CreateListenableServer();
            if (!pipeCreating)
            {
                _logger.Warn("Failed to create client communication pipe");
                throw new Exception("Failed to create client communication pipe");
            }
            _logger.Info("Client pipe created successfully");
            // These two events are raised once per Start, before any client has connected.
            if (OnClientMessage != null)
            {
                await OnClientMessage.Invoke(new ClientMessageEventArgs("setDeviceInfoAPI", []));
                await OnClientMessage.Invoke(new ClientMessageEventArgs("persistentConnection", []));
            }
            // The loop goes on only while the pipe created after the last disconnect was built
            // successfully.
            while (pipeCreating)
            {
                try
                {
                    _logger.Info("Waiting for client");
                    // This call is not awaited, so Start's thread stays here until it returns.
                    _clientSender.WaitForConnection();
                    _logger.Info("Client connected.");
                    _clientSender.ClearReadBuffer();
                    // This call is not awaited, so the clientConnected handler runs alongside
                    // Listening instead of finishing before reads begin.
                    InvokeClientConnected(true);
                    // Returns when the client closes the session, sends an empty command, a read
                    // fails or the token is cancelled.
                    await Listening(stoppingToken);
                    _logger.Info("Client disconnected.");
                    // Both pipes are closed before a new listening pipe is created, because each
                    // client session gets a fresh server pipe.
                    _clientSender.StopWritableClient();
                    _clientSender.StopListenableServer();
                    // A service stop ends the loop here, with no new pipe and no client to wait for.
                    if (stoppingToken.IsCancellationRequested)
                        break;
                    // A failed recreate ends the loop after the "clientDisconnect" event below is
                    // raised (outside update mode).
                    pipeCreating = _clientSender.CreateListenableServer();
                    if (!pipeCreating)
                    {
                        _logger.Warn("Failed to recreate client pipe after disconnect");
                    }
                    if (_isUpdating)
                    {
                        _logger.Info("Client disconnected during update - keeping VPN connection");
                    }
                    else if (OnClientMessage != null)
                    {
                        await OnClientMessage.Invoke(new ClientMessageEventArgs("clientDisconnect", []));
                    }
                }
                catch (Exception e)
                {
                    // A failure anywhere in a cycle, including while waiting for a client, is
                    // logged and Stop is started without being awaited. Start then returns
                    // normally instead of rethrowing.
                    _logger.Error(e);
                    _ = Stop();
                    break;
                }
            }
            _logger.Info("ClientMessenger ended");
        }

        /// <summary>
        /// Closes the writable pipe first, then the listening pipe. It then raises "disconnect"
        /// unless update mode is on, and an exception from the handler is only logged as a warning.
        /// </summary>
        public async Task Stop()
        {
            _clientSender.StopWritableClient();
            _clientSender.StopListenableServer();
            
            if (_isUpdating)
            {
                _logger.Info("Stop called during update - keeping VPN connection");
                return;
            }

            try
            {
                if (OnClientMessage != null)
                {
                    await OnClientMessage.Invoke(new ClientMessageEventArgs("disconnect", []));
                }
            }
            catch (Exception e)
            {
                _logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// The flag is read when Stop runs and after each disconnect in Start, so a change affects
        /// only checks made after it.
        /// </summary>
        public void SetUpdateMode(bool isUpdating)
        {
            _isUpdating = isUpdating;
            _logger.Info($"Update mode set to: {isUpdating}");
        }

        /// <summary>
        /// Reads one command line per pass, where the first word is the command. It forwards known
        /// commands, handles "handshake" itself and leaves on close, error or cancellation.
        /// </summary>
        private async Task Listening(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The token is passed in so that cancellation can end a pending read.
                    var commandLine = await _clientSender.ListenableServerRead(stoppingToken);

                    // With no subscriber, commands are still read and discarded, and the close
                    // check below still runs.
                    if (OnClientMessage != null)
                        switch (commandLine[0])
                        {
                            case "connect":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("connect", commandLine.Skip(1).ToArray()));
                                break;
                            case "connectMfa":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("connectMfa", commandLine.Skip(1).ToArray()));
                                break;
                            case "connectSlots":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("connectSlots", commandLine.Skip(1).ToArray()));
                                break;
                            case "reconnect":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("reconnect", commandLine.Skip(1).ToArray()));
                                break;
                            case "reconnectMfa":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("reconnectMfa", commandLine.Skip(1).ToArray()));
                                break;
                            case "disconnect":
                                // Any words after "disconnect" are dropped.
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("disconnect", []));
                                break;
                            case "authorization":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("authorize", commandLine.Skip(1).ToArray()));
                                break;
                            case "loginDetails":
                                // Only the next two words are forwarded, and any further words are
                                // dropped.
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("loginDetails", [commandLine[1], commandLine[2]]));
                                break;
                            case "loginCompleted":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("loginCompleted", commandLine.Skip(1).ToArray()));
                                break;
                            case "getAccessToken":
                                // The client's "getAccessToken" is raised as "autoLogin" with no
                                // parameters.
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("autoLogin", []));
                                break;
                            case "issueAccessToken":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("issueAccessToken", []));
                                break;
                            case "deviceLoginToken":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("deviceLoginToken", []));
                                break;
                            case "logOut":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("logOut", []));
                                break;
                            case "manualCheckUpdate":
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("manualCheckUpdate", []));
                                break;
                            case "installUpdate":
                                _logger.Info("Install update requested - VPN will persist through update");
                                await OnClientMessage.Invoke(new ClientMessageEventArgs("installUpdate", []));
                                break;
                            case "handshake":
                                if (commandLine.Length >= 2 && !string.IsNullOrEmpty(commandLine[1]))
                                {
                                    // Strips the pipe-path prefix, so a full path and a bare name
                                    // give the same name. For example, "\\.\pipe\abc" becomes
                                    // "abc".
                                    var pipeName = commandLine[1].Replace("\\\\.\\pipe\\", "");
                                    _logger.Info("Client handshake received");
                                    _clientSender.SetClientName(pipeName);
                                    // The reply pipe is opened only here. Until a handshake
                                    // arrives, GetCurrentAppState reports false.
                                    _clientSender.CreateWritableClient();
                                }
                                else
                                {
                                    _logger.Warn("Client handshake received with missing or empty pipe name");
                                }
                                break;
                        }

                    // A lost listening connection or an empty first word counts as the app closing
                    // the session. This path calls no Stop, so it raises no "disconnect".
                    if (!_clientSender.IsListenableServerConnected() || commandLine[0] is "")
                    {
                        _logger.Debug("Application close communication with Service");
                        _clientSender.StopWritableClient();
                        InvokeClientConnected(false);
                        break;
                    }
                }
                catch (Exception err)
                {
                    // Unlike the close path, an error also calls Stop, which raises "disconnect"
                    // unless an update is running. A service stop is no error: the stored
                    // connection stays for the next start (MireZaService.StopAsync).
                    if (!stoppingToken.IsCancellationRequested)
                        _ = Stop();
                    // clientConnected "False" is raised on both the close path and the error path.
                    InvokeClientConnected(false);
                    _logger.Error(err);
                    break;
                }
            }
        }

        /// <summary>
        /// "already-connected" is reported to the client as "connected", and every other message is
        /// passed on unchanged.
        /// </summary>
        public void SendConnectionState(string agent, string message, string gatewayUUID)
        {
            
            if (message == "already-connected")
            {
                _clientSender.SendRespondToApp(ServiceEvent.connectionStatusUpdate.BuildMessage(agent, "connected", gatewayUUID));
            }
            else
            {
                _clientSender.SendRespondToApp(ServiceEvent.connectionStatusUpdate.BuildMessage(agent, message, gatewayUUID));
            }
        }

        public void SendRespondToApp(string message)
        {
            _clientSender.SendRespondToApp(message);
        }

        /// <summary>
        /// bool.ToString sends the parameter as "True" or "False".
        /// </summary>
        private async Task InvokeClientConnected(bool connected)
        {
            if (OnClientMessage != null)
            {
                await OnClientMessage.Invoke(new ClientMessageEventArgs("clientConnected", [connected.ToString()]));
            }
        }
        /// <summary>
        /// Each update notifier catches a failed write and logs it as a warning, so pipe errors
        /// never reach the update logic that calls it.
        /// </summary>
        public void SendUpdateReadyToClient(string manifestJson, string? isManual, string? isForcedUpdate)
        {
            try
            {
                _clientSender.SendRespondToApp(ServiceEvent.updateReady.BuildMessage(manifestJson, isManual, isForcedUpdate));
            }
            catch (Exception ex)
            {
                _logger.Warn("Error sending updateReady to Client: " + ex.Message);
            }
        }

        /// <summary>
        /// checkingUpdate carries no data, so it is sent with ToMessageString instead of
        /// BuildMessage.
        /// </summary>
        public void SendCheckingUpdateToClient()
        {
            try
            {
                _clientSender.SendRespondToApp(ServiceEvent.checkingUpdate.ToMessageString());
            }
            catch (Exception ex)
            {
                _logger.Warn("Error sending checkingUpdate to Client: " + ex.Message);
            }
        }

        public string GetImpersonationUserName()
        {
            return _clientSender.GetImpersonationUserName();
        }

        public void SendInstallUpdateToClient(string manifestJson)
        {
            try
            {
                _clientSender.SendRespondToApp(ServiceEvent.installUpdate.BuildMessage(manifestJson));
            }
            catch (Exception ex)
            {
                _logger.Warn("Error sending installUpdate to Client: " + ex.Message);
            }
        }

        /// <summary>
        /// noUpdate also carries no data and is sent with ToMessageString.
        /// </summary>
        public void SendNoUpdateToClient()
        {
            try
            {
                _clientSender.SendRespondToApp(ServiceEvent.noUpdate.ToMessageString());
            }
            catch (Exception ex)
            {
                _logger.Warn("Error sending noUpdate to Client: " + ex.Message);
            }
        }

        /// <summary>
        /// autoUpdateEnabled is passed as a string and defaults to "true".
        /// </summary>
        public void SendUpdateFoundToClient(string version, string? isManual, string? isForcedUpdate, string autoUpdateEnabled = "true")
        {
            try
            {
                _clientSender.SendRespondToApp(ServiceEvent.updateFound.BuildMessage(version, isManual, isForcedUpdate, autoUpdateEnabled));
            }
            catch (Exception ex)
            {
                _logger.Warn("Error sending updateFound to Client: " + ex.Message);
            }
        }

        public void SendUpdateErrorToClient(string errorCode)
        {
            try
            {
                _clientSender.SendRespondToApp(ServiceEvent.updateError.BuildMessage(errorCode));
            }
            catch (Exception ex)
            {
                _logger.Warn("Error sending updateError to Client: " + ex.Message);
            }
        }

        /// <summary>
        /// True only while the reply pipe opened by a handshake is connected, since that pipe is
        /// closed whenever a session ends.
        /// </summary>
        public bool GetCurrentAppState()
        {
            return _clientSender.IsWritableClientConnected();
        }
    }
}
