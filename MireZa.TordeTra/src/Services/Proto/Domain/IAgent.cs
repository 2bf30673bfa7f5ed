/*
 * Contract for one VPN protocol agent: connect from a config plus client details, disconnect,
 * reconnect with a classified result, and monitor the tunnel.
 */
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain.Models;

namespace MireZa.TordeTra.Services.Proto.Domain;

public interface IAgent
{
    public string Name { get; }
    public string ApiName { get; }

    /// <summary>
    /// Reports tunnel failure to subscribers, separately from the boolean results of Connect and
    /// Disconnect.
    /// </summary>
    public event Action OnTunnelFailed;

    public Task<bool> Connect(IVPNConfig configuration, string os, string appVersion, string gatewayUUID, CancellationToken cancellationToken);
    public Task<bool> Disconnect();
    public Task<ReconnectResult> Reconnect(CancellationToken cancellationToken);
    /// <summary>
    /// Takes the same addresses and metric that IVPNConfig carries.
    /// </summary>
    public void StartMonitoring(string clientPrivateIp, string gwPrivateIp, int? metric);
    public void StopMonitoring();
    public Task OnNetworkChanged();
    public Task<bool> KillTheProcessIfRuns();
}
