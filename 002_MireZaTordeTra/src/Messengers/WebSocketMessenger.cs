using System.Net.WebSockets;
using TordeTra.Shared;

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
