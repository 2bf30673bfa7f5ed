/*
 * Fetches activation and WireGuard config for a gateway; a token from GetOrToken can be passed
 * into GetWireGuardConfig, which defaults it to null.
 */
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;

namespace MireZa.TordeTra.Services.Proto.Domain;

public interface IConnectionActivator
{
    Task<WireguardActivationResult> WireguardActivation(string gatewayUUID);
    Task<WireGuardConfig?> GetWireGuardConfig(string gatewayUUID, OrToken? orToken = null);
    Task<OrToken?> GetOrToken();
}
