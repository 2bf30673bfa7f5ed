namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

/// <summary>
/// Thrown when activation yields no result.
/// </summary>
public class WireguardActivationResultNullException(string message) : Exception(message);
