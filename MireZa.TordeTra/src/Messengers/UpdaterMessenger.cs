/*
 * Bridges this process and a separate updater over a pipe that `UpdaterSender` manages. `Start`
 * opens the listening end. `StartListening` then serves one connection at a time, and for each one
 * `ProcessMessages` reads command lines and turns them into `OnUpdaterMessage` events, sometimes
 * through a typed helper that fills in missing arguments. The public `Send*` and command methods
 * write outgoing messages through the same sender. That sender is the only state shared between
 * the reading loop and the outgoing path.
 */
using TordeTra.Shared;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Updater;

namespace MireZa.TordeTra.Messengers;

/// <summary>
/// Event payload: `Command` is the name subscribers switch on, which can differ from the wire
/// command (`getDeviceUUID` becomes `GetAndSendUUID`), and `Parameters` holds the positional string
/// arguments after defaults are applied.
/// </summary>
public record UpdaterMessageEventArgs(string Command, string[] Parameters);

/// <summary>
/// Manages communication with MitaZo.
/// Incoming Updater messages are forwarded via OnUpdaterMessage event.
/// </summary>
public class UpdaterMessenger
{
    private readonly Logger _logger;
    /// <summary>
    /// Built in the constructor and used for both directions: accepting and reading connections,
    /// and sending replies and commands.
    /// </summary>
    private readonly UpdaterSender _updaterSender;

    /// <summary>
    /// Raised for every recognised incoming command. Because this is a multicast `Func` returning
    /// `Task`, awaiting an invocation only waits on the task returned by the last subscriber.
    /// </summary>
    public event Func<UpdaterMessageEventArgs, Task>? OnUpdaterMessage;

    public UpdaterMessenger(Logger logger, CmdClient cmdClient, PipeStorage pipeStorage)
    {
        _logger = logger;
        _updaterSender = new UpdaterSender(logger, pipeStorage, cmdClient);
    }

    // ============== Service Communication ==============

    public async Task Start(CancellationToken stoppingToken)
    {
        // Creating the server is a precondition for listening. If it fails, `Start` throws instead
        // of entering the loop, while errors after a successful creation are only logged.
        var serverIsCreated = _updaterSender.CreateListenableServer();

        if (serverIsCreated)
        {
            try
            {
                _logger.Info("Updater messenger started, listening for connections");
                // Runs until the token is cancelled or the loop breaks.
                // `OperationCanceledException` and any other exception escaping it end `Start`
                // quietly, with a log entry.
                await StartListening(stoppingToken);
                _logger.Info("Updater messenger stopped");
            }
            catch (OperationCanceledException)
            {
                _logger.Info("Updater messenger cancelled");
            }
            catch (Exception e)
            {
                _logger.Warn("Updater messenger error: " + e.Message);
            }
        }
        else
        {
            throw new Exception("Failed to create Updater communication pipe");
        }
    }

    private async Task StartListening(CancellationToken stoppingToken)
    {
        // Each iteration serves exactly one updater connection, so after a disconnect the loop
        // returns to waiting for the next client.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _logger.Info("Waiting for Updater connection");
                // Called synchronously, with no await, so the token is only checked again after
                // this call returns or throws.
                _updaterSender.WaitForConnection();
                _logger.Info("Updater connected");

                // Called once per connection, before its first read.
                _updaterSender.ClearReadBuffer();

                await ProcessMessages(stoppingToken);

                _logger.Info("Updater disconnected");
                // Tears down the outgoing client and the server-side connection after the read
                // loop ends, so the next `WaitForConnection` starts from a disconnected server.
                // Disconnect errors are ignored so the loop always continues.
                _updaterSender.StopWritableClient();
                try
                {
                    _updaterSender.DisconnectListenableServer();
                }
                catch { }
            }
            catch (OperationCanceledException)
            {
                _logger.Info("Updater messenger cancelled, stopping");
                break;
            }
            catch (Exception e)
            {
                // Any other failure gets the same teardown as a normal disconnect, followed by a
                // one-second pause before waiting again, so repeated failures do not spin the
                // loop.
                _logger.Warn("Error in Updater communication: " + e.Message);

                try
                {
                    _updaterSender.StopWritableClient();
                    _updaterSender.DisconnectListenableServer();
                }
                catch { }

                try
                {
                    // Uses the stopping token, so a cancellation during the pause exits the loop
                    // instead of retrying.
                    await Task.Delay(1000, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private async Task ProcessMessages(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Each read yields one command split into fields: element 0 is the command name
                // and the rest are its arguments.
                var commandLine = await _updaterSender.ListenableServerRead(stoppingToken);

                // A null array, an empty array or an empty first field is taken as the updater
                // having closed the connection. This ends the read loop and hands control back to
                // `StartListening` for teardown.
                if (commandLine == null || commandLine.Length == 0 || string.IsNullOrEmpty(commandLine[0]))
                {
                    _logger.Debug("Empty command received from updater, disconnected");
                    break;
                }

                var command = commandLine[0];
                _logger.Debug("Updater command received: " + command);

                // With no subscriber, every command, `ping` included, is read and dropped without
                // a reply.
                if (OnUpdaterMessage != null)
                {
                    switch (command)
                    {
                        case "ping":
                            _logger.Debug("Processing ping command");
                            // `ping` is answered directly through the sender instead of being
                            // forwarded, and `continue` skips the connection check below and goes
                            // straight to the next read.
                            SendRespondToUpdater(UpdaterCommand.connectToUpdater.BuildMessage(["true"]));
                            continue;
                        // The guarded cases are ordered from most to fewest fields, so the first
                        // match uses every argument present and defaults the rest to `"false"`.
                        // For example, `["updateReady","data"]` becomes
                        // `UpdateReady("data","false","false")`. A bare `updateReady` with no data
                        // is ignored.
                        case "updateReady" when commandLine.Length > 3:
                            await UpdateReady(commandLine[1], commandLine[2], commandLine[3]);
                            break;
                        case "updateReady" when commandLine.Length > 2:
                            await UpdateReady(commandLine[1], commandLine[2], "false");
                            break;
                        case "updateReady" when commandLine.Length > 1:
                            await UpdateReady(commandLine[1], "false", "false");
                            break;
                        case "updateReady":
                            break;
                        // Same longest-first matching. For example,
                        // `["updateFound","2.1","false"]` becomes
                        // `UpdateFound("2.1","false","","true")`, so a missing forced flag is an
                        // empty string and a missing auto-update flag is `"true"`. Fewer than two
                        // arguments is ignored.
                        case "updateFound" when commandLine.Length > 4:
                            await UpdateFound(commandLine[1], commandLine[2], commandLine[3], commandLine[4]);
                            break;
                        case "updateFound" when commandLine.Length > 3:
                            await UpdateFound(commandLine[1], commandLine[2], commandLine[3], "true");
                            break;
                        case "updateFound" when commandLine.Length > 2:
                            await UpdateFound(commandLine[1], commandLine[2], "", "true");
                            break;
                        case "updateFound":
                            break;
                        case "checkingUpdate":
                            await CheckingUpdate();
                            break;
                        case "noUpdate":
                            await NoUpdate();
                            break;
                        // An `updateError` or `installationFailed` without its text argument is
                        // dropped rather than forwarded with a default.
                        case "updateError" when commandLine.Length > 1:
                            await UpdateError(commandLine[1]);
                            break;
                        case "updateError":
                            break;
                        case "installationFailed" when commandLine.Length > 1:
                            await InstallationFailed(commandLine[1]);
                            break;
                        case "installationFailed":
                            break;
                        case "issueNewToken":
                            // These commands carry no arguments and are forwarded straight to the
                            // event with an empty parameter array.
                            await OnUpdaterMessage(new UpdaterMessageEventArgs("issueNewToken", Array.Empty<string>()));
                            break;
                        case "getDeviceUUID":
                            await OnUpdaterMessage(new UpdaterMessageEventArgs("GetAndSendUUID", Array.Empty<string>()));
                            break;
                        case "getAppState":
                            await OnUpdaterMessage(new UpdaterMessageEventArgs("getAppState", Array.Empty<string>()));
                            break;
                        case "installationCompleted":
                            await OnUpdaterMessage(new UpdaterMessageEventArgs("installationCompleted", Array.Empty<string>()));
                            break;
                        case "forceInstallUpdate" when commandLine.Length > 1:
                            await ForceInstallUpdate(commandLine[1]);
                            break;
                        case "forceInstallUpdate":
                            // Unlike the other commands, a missing manifest still triggers the
                            // forced install, with an empty string as the manifest.
                            await ForceInstallUpdate("");
                            break;
                        default:
                            _logger.Warn("unknown cmd");
                            break;
                    }
                }

                // Checked after each handled command. If the server end is no longer connected,
                // the outgoing client is stopped here and the loop exits without waiting for an
                // empty read.
                if (!_updaterSender.IsListenableServerConnected() || commandLine[0] == "")
                {
                    _logger.Debug("Application close communication with Service");
                    _updaterSender.StopWritableClient();
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                // Any handler or read failure ends only this connection's loop. `StartListening`
                // then disconnects and waits for a new client.
                _logger.Warn("Error processing updater message: " + e.Message);
                break;
            }
        }
    }

    /// <summary>
    /// Shared send path for replies and outgoing commands. It catches every send exception and only
    /// logs it, so callers never see send failures.
    /// </summary>
    public void SendRespondToUpdater(string message)
    {
        try
        {
            _updaterSender.SendRespondToUpdater(message);
        }
        catch (Exception e)
        {
            _logger.Warn("Error sending response to updater: " + e.Message);
        }
    }

    /// <summary>
    /// Stops the outgoing client before the listening server. A failure is logged, not rethrown.
    /// </summary>
    public void Stop()
    {
        try
        {
            _updaterSender.StopWritableClient();
            _updaterSender.StopListenableServer();
            _logger.Info("Updater messenger stopped");
        }
        catch (Exception e)
        {
            _logger.Warn("Error stopping updater messenger: " + e.Message);
        }
    }

    // ============== Updater notifications ==============

    /// <summary>
    /// Forwards the Updater's notification that an update has been downloaded and is ready to install.
    /// </summary>
    public async Task UpdateReady(string updateData, string isManual, string isForcedUpdate)
    {
        // `isManual` and `isForcedUpdate` arrive as strings, either from the wire or from the
        // `"false"` defaults supplied in `ProcessMessages`.
        _logger.Info("Notified about update ready, manual: " + isManual + ", isForcedUpdate: " + isForcedUpdate);
        if (OnUpdaterMessage != null)
        {
            // Parameters are forwarded in a fixed order (update data, manual flag, forced flag),
            // which subscribers read by position.
            await OnUpdaterMessage(new UpdaterMessageEventArgs("updateReady", [updateData, isManual, isForcedUpdate]));
        }
    }

    /// <summary>
    /// Forwards the Updater's notification of a forced update that needs immediate installation.
    /// The manifest JSON is passed as a parameter.
    /// </summary>
    public async Task ForceInstallUpdate(string manifestJson)
    {
        _logger.Info("========================================");
        _logger.Info("FORCED UPDATE INSTALLATION TRIGGERED");
        _logger.Info("========================================");

        if (OnUpdaterMessage != null)
        {
            // The manifest is passed on as the only parameter, and may be empty when the updater
            // sent none.
            await OnUpdaterMessage(new UpdaterMessageEventArgs("forceInstallUpdate", [manifestJson]));
        }
    }

    /// <summary>
    /// Forwards the Updater's notification that an update check is in progress.
    /// </summary>
    public async Task CheckingUpdate()
    {
        _logger.Debug("Notified that update check is in progress");
        if (OnUpdaterMessage != null)
        {
            await OnUpdaterMessage(new UpdaterMessageEventArgs("checkingUpdate", Array.Empty<string>()));
        }
    }

    /// <summary>
    /// Forwards the Updater's notification that no update is available.
    /// </summary>
    public async Task NoUpdate()
    {
        _logger.Debug("Notified that no update is available");
        if (OnUpdaterMessage != null)
        {
            await OnUpdaterMessage(new UpdaterMessageEventArgs("noUpdate", Array.Empty<string>()));
        }
    }

    /// <summary>
    /// Forwards the Updater's notification that an update is available.
    /// </summary>
    public async Task UpdateFound(string version, string isManual, string isForcedUpdate, string autoUpdateEnabled = "true")
    {
        _logger.Debug($"Update found: {version}, manual: {isManual}, isForcedUpdate: {isForcedUpdate}, autoUpdateEnabled: {autoUpdateEnabled}");
        if (OnUpdaterMessage != null)
        {
            // Positional order is version, manual flag, forced flag, auto-update flag. The last
            // defaults to `"true"` whether the argument is omitted here or missing on the wire.
            await OnUpdaterMessage(new UpdaterMessageEventArgs("updateFound",
                [version, isManual, isForcedUpdate, autoUpdateEnabled]));
        }
    }

    /// <summary>
    /// Forwards the Updater's update error.
    /// </summary>
    public async Task UpdateError(string errorCode)
    {
        _logger.Warn("Update error: " + errorCode);
        if (OnUpdaterMessage != null)
        {
            await OnUpdaterMessage(new UpdaterMessageEventArgs("updateError", [errorCode]));
        }
    }

    // ============== Commands sent to the Updater ==============

    /// <summary>
    /// Sends the getUpdate command to the Updater.
    /// </summary>
    public void GetUpdate()
    {
        try
        {
            // `SendRespondToUpdater` already catches send failures, so this catch only sees
            // exceptions raised before the send, such as while building the message string.
            SendRespondToUpdater(UpdaterCommand.getUpdate.ToMessageString());
        }
        catch (Exception e)
        {
            _logger.Warn("Error sending getUpdate to updater: " + e.Message);
        }
    }

    /// <summary>
    /// Notifies the Updater that a manual update check was triggered by the user.
    /// </summary>
    public void ManualCheckUpdate()
    {
        try
        {
            _logger.Info("Sending manualCheckUpdate to Updater");
            SendRespondToUpdater(UpdaterCommand.manualCheckUpdate.ToMessageString());
        }
        catch (Exception e)
        {
            _logger.Warn("Error sending manualCheckUpdate to Updater: " + e.Message);
        }
    }

    /// <summary>
    /// Notifies the Updater of a successful login with the new access token.
    /// </summary>
    public void SendLogIn(AccessToken accessToken)
    {
        try
        {
            // The token and its expiry are sent as two positional parameters, token first.
            SendRespondToUpdater(UpdaterCommand.logIn.BuildMessage([
                accessToken.Token,
                accessToken.ExpiresIn
            ]));
        }
        catch (Exception e)
        {
            _logger.Warn("Error sending logIn to updater: " + e.Message);
        }
    }

    /// <summary>
    /// Notifies the Updater of a logout event.
    /// </summary>
    public void SendLogOut()
    {
        try
        {
            SendRespondToUpdater(UpdaterCommand.logOut.ToMessageString());
        }
        catch (Exception e)
        {
            _logger.Warn("Error sending logOut to updater: " + e.Message);
        }
    }

    /// <summary>
    /// Sends the debug mode setting to Updater.
    /// </summary>
    public void SendDebugMode(bool debugMode)
    {
        try
        {
            // `bool.ToString()` yields `"True"` or `"False"`, and lowercasing sends `"true"` or
            // `"false"`, the same spelling as the flags used elsewhere in this protocol.
            SendRespondToUpdater(UpdaterCommand.setDebugMode.BuildMessage([debugMode.ToString().ToLower()]));
        }
        catch (Exception e)
        {
            _logger.Warn("Error sending setDebugMode to updater: " + e.Message);
        }
    }

    /// <summary>
    /// Notifies the Updater about the client connection status.
    /// </summary>
    public void ClientConnected(string connected)
    {
        try
        {
            // The status string is sent unchanged as the single parameter.
            SendRespondToUpdater(UpdaterCommand.clientConnected.BuildMessage([connected]));
        }
        catch (Exception e)
        {
            _logger.Warn("Error sending clientConnected to updater: " + e.Message);
        }
    }

    /// <summary>
    /// Sends an install update command to the updater.
    /// </summary>
    public void SendInstallUpdate()
    {
        try
        {
            _logger.Info("Sending installUpdate command to updater");
            SendRespondToUpdater(UpdaterCommand.installUpdate.ToMessageString());
        }
        catch (Exception e)
        {
            _logger.Warn("Error sending installUpdate to updater: " + e.Message);
        }
    }

    /// <summary>
    /// Forwards the Updater's notification about an installation failure.
    /// </summary>
    private async Task InstallationFailed(string errorMessage)
    {
        _logger.Warn("Installation failed: " + errorMessage);
        if (OnUpdaterMessage != null)
        {
            // Reached only when `installationFailed` arrived with a message argument. Without one,
            // `ProcessMessages` drops it.
            await OnUpdaterMessage(new UpdaterMessageEventArgs("installationFailed", [errorMessage]));
        }
    }
}
