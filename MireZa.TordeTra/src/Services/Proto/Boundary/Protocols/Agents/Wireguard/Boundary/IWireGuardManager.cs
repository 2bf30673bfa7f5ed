/*
 * Declares starting a tunnel from a config file path, stopping it, replacing a peer's allowed IP
 * ranges and cleaning up an existing tunnel.
 */
namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

public interface IWireGuardManager
{
    public Task<bool> StartTunnel(string configPath, CancellationToken cancellationToken);
    Task<bool> StopTunnel();
    Task<bool> UpdateAllowedIps(string serverPublicKeyBase64, string[] allowedIpsCidrs);
    Task CleanupExistingTunnel();
}
