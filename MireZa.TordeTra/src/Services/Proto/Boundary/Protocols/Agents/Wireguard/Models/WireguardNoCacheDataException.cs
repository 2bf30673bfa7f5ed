namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

/// <summary>
/// Thrown by DoDisconnect when no tunnel has been started, so there is no session to end.
/// </summary>
public class WireguardNoCacheDataException(string message) : Exception(message);
