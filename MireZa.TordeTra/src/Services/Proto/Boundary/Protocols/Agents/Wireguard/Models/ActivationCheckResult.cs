/*
 * Three-way result of an activation lookup that keeps a failed check apart from absence.
 */
namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

public enum ActivationCheckResult
{
    Exists,
    NotFound,
    Error
}
