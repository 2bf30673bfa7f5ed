/*
 * Same names as ConnectionState in another order, so numeric values differ.
 */
namespace MireZa.TordeTra.Services.Proto.Service;

public enum ConnectionStatus
{
    Connected,
    Disconnected,
    Connecting,
    Disconnecting,
    Reconnecting,
}
