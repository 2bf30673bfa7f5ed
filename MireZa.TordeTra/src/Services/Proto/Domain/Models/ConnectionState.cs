/*
 * Domain-layer connection lifecycle states, including the transitional ones.
 */
namespace MireZa.TordeTra.Services.Proto.Domain.Models;

public enum ConnectionState
{
    Connected,
    Connecting,
    Reconnecting,
    Disconnecting,
    Disconnected,
}
