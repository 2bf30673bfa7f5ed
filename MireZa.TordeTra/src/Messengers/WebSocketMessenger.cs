/*
 * Keeps one push-notification WebSocket per login and turns each complete JSON message into a
 * command event. LogIn shuts down any earlier channel, connects with a bearer token under a
 * ten-second limit, and starts a background Receive loop tied to that one PushNotifications
 * instance. Receive joins frame fragments into whole UTF-8 texts and hands each to HandlePush,
 * which maps the action to a fixed parameter list. EndPushNotifications detaches the current
 * instance atomically, cancels its loop, sends a close frame and disposes the socket.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using TordeTra.Shared;
using MireZa.TordeTra.Main.Domain;

namespace MireZa.TordeTra.Messengers;

public record WebSocketMessengerEventArgs(string Command, string[] Parameters);

/// <summary>
/// Each instance owns a fresh socket and token source. A ClientWebSocket cannot be reconnected once
/// used.
/// </summary>
internal class PushNotifications
{
    public ClientWebSocket WebSocket { get; set; }
    public CancellationTokenSource Cts { get; set; }

    public PushNotifications()
    {
        Cts = new CancellationTokenSource();
        WebSocket = new ClientWebSocket();
    }
}

/// <summary>
/// The push-notification channel: opened with the access token at login, closed at log out. Each
/// push's data.action names the command raised through OnWebSocketMessage; missing ids are passed
/// as "" (match any), and the notification body is the cause shown to the user.
/// </summary>
public class WebSocketMessenger
{
    private readonly Logger _logger;
    private readonly Uri _webSocketUri;
    private PushNotifications? _pushNotifications;

    public event Func<WebSocketMessengerEventArgs, Task>? OnWebSocketMessage;

    public WebSocketMessenger(Logger logger, string webSocketUrl)
    {
        _logger = logger;
        _webSocketUri = new Uri(webSocketUrl);
    }

    /// <summary>
    /// Replaces any open channel with a new one for this access token. A failed connect is logged;
    /// the next login tries again.
    /// </summary>
    public async Task LogIn(string accessToken)
    {
        // Runs first so the previous socket and its receive loop are shut down before a new
        // instance replaces the field.
        await EndPushNotifications();
        var pushNotifications = new PushNotifications();
        pushNotifications.WebSocket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
        try
        {
            // Login waits for this, so an unanswered connect must not hold it up for long.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(pushNotifications.Cts.Token);
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            await pushNotifications.WebSocket.ConnectAsync(_webSocketUri, connectTimeout.Token);
        }
        catch (Exception e)
        {
            _logger.Info("Push notifications not available: " + e.Message);
            pushNotifications.WebSocket.Dispose();
            return;
        }

        // The field is set only after a successful connect, so EndPushNotifications never closes a
        // socket that failed to open.
        _pushNotifications = pushNotifications;
        _logger.Info("Push notifications started");
        // Receive gets this instance rather than reading the field, so a later LogIn replacing the
        // field cannot redirect an older loop onto the new socket. The task is not awaited;
        // Receive catches its own exceptions.
        _ = Task.Run(() => Receive(pushNotifications));
    }

    public async Task EndPushNotifications()
    {
        // Interlocked.Exchange hands the instance to only one concurrent caller; any other sees
        // null and returns, so the socket is disposed once.
        var pushNotifications = Interlocked.Exchange(ref _pushNotifications, null);
        if (pushNotifications == null)
            return;

        pushNotifications.Cts.Cancel();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // CloseOutputAsync sends the close frame without waiting for the server's reply, and
            // the five-second token bounds even that send.
            await pushNotifications.WebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "logout", timeout.Token);
        }
        catch (Exception e)
        {
            _logger.Debug(e);
        }

        pushNotifications.WebSocket.Dispose();
        _logger.Info("Push notifications ended");
    }

    private async Task Receive(PushNotifications pushNotifications)
    {
        // The buffer is only the per-read chunk; the stream collects fragments, so a 10,000-byte
        // message arrives in reads of 4096, 4096 and 1808 bytes before EndOfMessage.
        var buffer = new byte[4096];
        var message = new MemoryStream();
        try
        {
            while (pushNotifications.WebSocket.State == WebSocketState.Open)
            {
                var result = await pushNotifications.WebSocket.ReceiveAsync(buffer, pushNotifications.Cts.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;

                var text = Encoding.UTF8.GetString(message.ToArray());
                // Resetting the length reuses the stream, so the next message does not start with
                // this one's bytes.
                message.SetLength(0);
                await HandlePush(text);
            }
        }
        catch (Exception e) when (pushNotifications.Cts.IsCancellationRequested)
        {
            // Exceptions after cancellation follow EndPushNotifications and are expected, so they
            // are logged at debug level only.
            _logger.Debug(e);
        }
        catch (Exception e)
        {
            _logger.Info("Push notifications closed: " + e.Message);
        }
    }

    private async Task HandlePush(string text)
    {
        PushNotificationPayload? payload;
        try
        {
            // A JSON literal null yields a null payload; the null-conditional reads below then
            // give a null action, which the switch treats as unknown.
            payload = JsonSerializer.Deserialize<PushNotificationPayload>(text);
        }
        catch (JsonException e)
        {
            _logger.Info("Unreadable push notification: " + e.Message);
            return;
        }

        var action = payload?.Data?.Action;
        var cause = payload?.Notification?.Body ?? "";
        var gatewayId = payload?.Data?.GatewayId ?? "";
        var deviceId = payload?.Data?.DeviceId ?? "";
        var userId = payload?.Data?.UserId ?? "";
        _logger.Info("Push notification received: " + action);

        // Each action has a fixed parameter count and order. For example, forcedLogOut with body
        // "Session revoked" and no deviceId yields ["Session revoked", ""]; an unlisted or null
        // action yields null and is dropped.
        string[]? parameters = action switch
        {
            "expiredLogOut" or "forcedReconnect" or "refreshUser" or "refreshTeam"
                or "refreshDevicePostureCheck" or "checkAppUpdate" => [],
            "forcedDisconnect" => [cause, gatewayId],
            "forcedLogOut" => [cause, deviceId],
            "forcedResetPinBio" => [cause, deviceId, userId],
            _ => null
        };
        if (parameters == null)
        {
            _logger.Info("Unknown push notification action");
            return;
        }

        // action cannot be null here, because only the listed strings produce a non-null parameter
        // array.
        if (OnWebSocketMessage != null)
            await OnWebSocketMessage.Invoke(new WebSocketMessengerEventArgs(action!, parameters));
    }
}
