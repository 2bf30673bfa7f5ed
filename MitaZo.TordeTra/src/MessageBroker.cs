/*
 * Relays commands between a service messenger and a service module. The constructor subscribes to
 * the messenger's incoming messages and to the module's outgoing responses, so both handlers are
 * wired before Start runs. Start initializes the module, then awaits the messenger's listening
 * under a token linked to the caller's token, and shuts the module down once listening ends. Each
 * incoming command string is matched in HandleServiceMessage and turned into one module or logger
 * call, with values parsed from its string parameters. Module responses raised as sendResponse go
 * back out through the messenger.
 */
using TordeTra.Shared;
using MitaZo.TordeTra.Services;

namespace MitaZo.TordeTra;

public class MessageBroker
{
    private readonly Logger _logger;
    private readonly ServiceMessenger _serviceMessenger;
    private readonly ServiceModule _serviceModule;
    /// <summary>
    /// Created by Start and linked to the caller's token, so Stop can cancel listening on its own;
    /// it stays null until Start runs, which is why Stop uses the null-conditional.
    /// </summary>
    private CancellationTokenSource? _stopSource;

    public MessageBroker(Logger logger, ServiceMessenger serviceMessenger, ServiceModule serviceModule)
    {
        _logger = logger;
        _serviceMessenger = serviceMessenger;
        _serviceModule = serviceModule;

        _serviceMessenger.OnServiceMessage += HandleServiceMessage;
        _serviceModule.OnSendResponse += HandleServiceModuleResponse;
    }

    public async Task Start(CancellationToken stoppingToken)
    {
        // The module is initialized before listening begins and shut down in finally, so Shutdown
        // runs even when the messenger throws or is cancelled. Stop cancels the listening too.
        _stopSource = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        _serviceModule.Initialize();
        try
        {
            await _serviceMessenger.Start(_stopSource.Token);
        }
        finally
        {
            _serviceModule.Shutdown();
        }
    }

    public void Stop()
    {
        // When Start has not run yet there is nothing to cancel, but the messenger's pipes are
        // still stopped.
        _stopSource?.Cancel();
        _serviceMessenger.Stop();
    }

    /// <summary>
    /// The messenger awaits this before reading its next message, so commands are handled one at a
    /// time in the order they arrive.
    /// </summary>
    private async Task HandleServiceMessage(ServiceMessageEventArgs args)
    {
        _logger.Debug($"MessageBroker received message: {args.Command}");

        switch (args.Command)
        {
            case "connectToUpdater":
                // Only an exact, case-sensitive "true" counts as connected; no parameters or
                // "True" both give false. The messenger sends "true" and "false" here itself when
                // a connection starts and ends.
                var serviceConnected = args.Parameters.Length > 0 && args.Parameters[0] == "true";
                _serviceModule.SetServiceConnected(serviceConnected);
                _logger.Info($"Service connected: {serviceConnected}");
                break;

            case "receiveDeviceUUID":
                if (args.Parameters.Length >= 1)
                {
                    _serviceModule.SetDeviceUUID(args.Parameters[0]);
                }
                else
                {
                    _logger.Warn("receiveDeviceUUID command received with insufficient parameters.");
                }

                break;

            case "getUpdate":
                _serviceModule.HandleGetUpdate();
                break;

            case "manualCheckUpdate":
                _serviceModule.HandleManualCheckUpdate();
                break;

            case "installUpdate":
                // Normal install passes (false, true) and forced install passes (true, false);
                // what the two flags mean is decided inside HandleInstallUpdate.
                _serviceModule.HandleInstallUpdate(false, true);
                break;

            case "forceInstallUpdate":
                _serviceModule.HandleInstallUpdate(true, false);
                break;

            // Stop cancels the listening and closes the pipes from inside a message handler, so
            // the listening loop ends and the module shuts down.
            case "stop":
                Stop();
                break;

            case "issueToken":
                if (args.Parameters.Length >= 1)
                {
                    // The expiration defaults to the string "3600" when only the token is sent:
                    // ["abc"] gives token "abc" with "3600", while ["abc", "60"] gives "60". With
                    // no parameters the command is dropped without a log.
                    var expirationSeconds = args.Parameters.Length >= 2 ? args.Parameters[1] : "3600";
                    var tokenValue = args.Parameters[0];
                    var apiToken = new global::TordeTra.Shared.API.Models.AccessToken(tokenValue, expirationSeconds);
                    _serviceModule.HandleIssueToken(apiToken);
                }
                break;

            case "logOut":
                _serviceModule.HandleLogout();
                break;

            case "logIn":
                // Unlike issueToken, an empty first parameter is also rejected, so an empty token
                // never reaches HandleLogin.
                if (args.Parameters.Length >= 1 && !string.IsNullOrEmpty(args.Parameters[0]))
                {
                    var expirationSeconds = args.Parameters.Length >= 2 ? args.Parameters[1] : "3600";
                    var tokenValue = args.Parameters[0];
                    var apiToken = new global::TordeTra.Shared.API.Models.AccessToken(tokenValue, expirationSeconds);
                    _serviceModule.HandleLogin(apiToken);
                }
                break;

            case "clientConnected":
                if (args.Parameters.Length >= 1)
                {
                    // Case-insensitive here, unlike connectToUpdater, so "TRUE" also counts as
                    // connected.
                    var connected = args.Parameters[0].Equals("true", StringComparison.OrdinalIgnoreCase);
                    _serviceModule.SetClientConnected(connected);
                }
                break;

            case "setDebugMode":
                if (args.Parameters.Length >= 1)
                {
                    var debugEnabled = args.Parameters[0].Equals("true", StringComparison.OrdinalIgnoreCase);
                    _logger.SetDebugMode(debugEnabled);
                    _logger.Info($"Debug mode set to: {debugEnabled}");
                }
                break;

            case "appState":
                _logger.Debug("Service acknowledged pre-update state capture");
                break;

            case "":
                // Empty command indicates service has disconnected
                break;

            default:
                // Unknown commands are only logged and change no state.
                _logger.Info($"Unknown message from Service: {args.Command}");
                break;
        }
    }

    /// <summary>
    /// Only sendResponse with at least one parameter is forwarded, and only its first parameter;
    /// any other module command is ignored.
    /// </summary>
    private async Task HandleServiceModuleResponse(ServiceModuleMessageEventArgs args)
    {
        if (args.Command == "sendResponse" && args.Parameters.Length > 0)
        {
            _serviceMessenger.SendResponse(args.Parameters[0]);
        }
    }
}
