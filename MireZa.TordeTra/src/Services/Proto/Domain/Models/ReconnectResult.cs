/*
 * Result of IAgent.Reconnect, keeping a retry apart from failure causes.
 */
namespace MireZa.TordeTra.Services.Proto.Domain.Models;

public enum ReconnectResult
{
    Success,
    Retry,
    NoSlotAvailable,
    GatewayUnavailable,
    TokenExpired,
    SubnetConflict,
    Unrecoverable,
}
