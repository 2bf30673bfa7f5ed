/*
 * Holds the pipe conversation with the service through ServiceSender. Start creates the listening
 * server, tries once to open the reply pipe, and then runs a loop on a pool thread that waits for
 * a connection, reads commands, and hands each one to the OnServiceMessage delegate. A connection
 * is announced to the subscriber as connectToUpdater "true" and its end as "false". After a
 * disconnect or an error, the reply pipe and the server connection are dropped and the loop waits
 * again. Replies go out through SendResponse, which logs failures instead of throwing.
 */
using System.Threading;
using TordeTra.Shared;
using MitaZo.TordeTra.Client.Service;
using MitaZo.TordeTra.Main;

namespace MitaZo.TordeTra;

public class ServiceMessenger
{
    private readonly ClientService _clientService;
    private readonly Logger _logger;
    private readonly ServiceSender _serviceSender;
    /// <summary>
    /// A delegate rather than an event, so the handler's task can be awaited; MessageBroker sets
    /// it, and while it is null FireServiceMessage does nothing.
    /// </summary>
    internal Func<ServiceMessageEventArgs, Task> OnServiceMessage;

    public ServiceMessenger(Logger logger, ServiceSender serviceSender, ClientService clientService)
    {
        _logger = logger;
        _serviceSender = serviceSender;
        _clientService = clientService;
    }

    // Public API
    public async Task Start(CancellationToken stoppingToken)
    {
        // This throws before the try, so it leaves Start and ends the broker's await instead of
        // being logged here.
        if (!_serviceSender.CreateListenableServer()) throw new Exception("Failed to create service communication pipe");

        try
        {
            _logger.Info("Service messenger started, listening for connections");
            // Runs once per Start, and again on each connection (below).
            CheckConnection();

            // Use Task.Run to convert blocking operation to async
            await Task.Run(() => StartListening(stoppingToken), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Expected during shutdown
        }
        catch (Exception ex)
        {
            // Any other failure is logged and Start returns normally, which ends the broker's
            // listening the same way a stop does.
            _logger.Info($"Service messenger error: {ex.Message}");
        }
    }

    public void Stop()
    {
        try
        {
            // Closes the reply pipe before the listening server; an exception is logged rather
            // than thrown, so callers such as the broker's Stop carry on.
            _serviceSender.StopWritableClient();
            _serviceSender.StopListenableServer();
            _logger.Info("Service messenger stopped");
        }
        catch (Exception ex)
        {
            _logger.Info($"Error stopping service messenger: {ex.Message}");
        }
    }
    
    private void CheckConnection()
    {
        try
        {
            _serviceSender.CreateWritableClient();
            _logger.Debug("Recreated writable client");
            
            var deviceUUID = _clientService.GetDeviceUUID();
            // Only a null UUID sends the getDeviceUUID request, over the reply pipe just opened;
            // an empty string does not trigger it.
            if (deviceUUID == null) SendResponse(MessageCommandExtensions.ToMessageString(UpdaterEvent.getDeviceUUID));
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to create writable client: {ex.Message}");
        }
    }

    // Private methods
    private async Task StartListening(CancellationToken stoppingToken)
    {
        // One iteration per service connection; the loop ends only on cancellation, either seen at
        // this check or thrown as OperationCanceledException.
        while (!stoppingToken.IsCancellationRequested)
            try
            {
                _logger.Debug("Waiting for service connection");
                // No token is passed here, so cancellation alone does not end this wait.
                _serviceSender.WaitForConnection();
                // A service that started after this one gets its reply pipe and the device UUID
                // request here.
                CheckConnection();

                await FireServiceMessage("connectToUpdater", new[] { "true" });
                // Cleared after the connect notice and before the first read of this connection.
                _serviceSender.ClearReadBuffer();

                await ProcessMessages(stoppingToken);
                // Also fired when ProcessMessages has already sent "false" for an empty read, so
                // the subscriber can see "false" twice for one disconnect.
                await FireServiceMessage("connectToUpdater", new[] { "false" });

                // Clean up this client connection before looping back to wait for a new one
                _serviceSender.StopWritableClient();
                try
                {
                    _serviceSender.DisconnectListenableServer();
                }
                catch
                {
                    // Already disconnected — safe to ignore
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Info($"Error in service communication: {ex.Message}");
                // Reports the link as down even when the error came before "true" was fired, for
                // example from WaitForConnection.
                await FireServiceMessage("connectToUpdater", new[] { "false" });

                // Clean up broken pipe handles before retrying
                try
                {
                    _serviceSender.StopWritableClient();
                    _serviceSender.DisconnectListenableServer();
                }
                catch { }

                try
                {
                    // A one-second pause before retrying keeps a failing pipe from spinning this
                    // loop; a stop during the pause ends the loop.
                    await Task.Delay(1000, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
    }

    private async Task ProcessMessages(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
            try
            {
                // Each message is a string array whose first element is the command and the rest
                // its parameters: ["issueToken", "abc", "60"] fires issueToken with ["abc", "60"].
                var message = await _serviceSender.ListenableServerRead(stoppingToken);
                // Empty array or null indicates service disconnected
                if (message == null || message.Length == 0 || string.IsNullOrEmpty(message[0]))
                {
                    await FireServiceMessage("connectToUpdater", new[] { "false" });
                    _logger.Debug("Empty command received, service disconnected");
                    break;
                }

                var command = message[0];
                await FireServiceMessage(command, message.Skip(1).ToArray());

                // Check connection status after handling command
                if (!_serviceSender.IsListenableServerConnected() || command == "") break;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Info($"Error processing service message: {ex.Message}");
                // A read or handler exception ends only this connection; the outer loop then sends
                // "false", cleans up, and waits for the next client.
                break;
            }
    }

    private async Task FireServiceMessage(string command, string[] parameters)
    {
        if (OnServiceMessage != null)
            await OnServiceMessage.Invoke(new ServiceMessageEventArgs(command, parameters));
    }

    /// <summary>
    /// Public so the broker can forward module responses; failures are logged and never thrown to
    /// the caller.
    /// </summary>
    public void SendResponse(string message)
    {
        try
        {
            _serviceSender.SendRespondToService(message);
        }
        catch (Exception ex)
        {
            _logger.Info($"Error sending response to service: {ex.Message}");
        }
    }
}
