/*
 * Outcomes of a WireGuard session check: Ok, or a specific mismatch or failure.
 */
namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

public enum WireGuardSessionOutcome
{
    Ok,
    PeerNotFound,
    SessionMissing,
    DeviceMismatch,
    IpMismatch,
    InvalidState,
    Timeout,
    TransportError
}
