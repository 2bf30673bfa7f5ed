/*
 * Exception that carries only a message, with no extra data or behavior.
 */
namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

public class WireGuardDLLNotFoundException(string message) : Exception(message);
