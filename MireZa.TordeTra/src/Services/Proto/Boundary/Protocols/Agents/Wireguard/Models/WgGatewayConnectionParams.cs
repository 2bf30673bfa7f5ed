/*
 * Groups the inputs that CheckActivation in WireGuard.cs passes to the gateway client: the gateway
 * address and port, the gateway and peer ids, the activation id, and the user certificate, user
 * private key and team certificate, all in PEM text. Each member is required, so all must be set
 * when the object is created.
 */
namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

public class WgGatewayConnectionParams
{
    public required string GwPublicIp { get; set; }
    public required int WgmPublicPort { get; set; }
    public required int GwId { get; set; }
    public required string PeerId { get; set; }
    public required string ActivationId { get; set; }
    public required string UserCertificatePem { get; set; }
    public required string UserPrivateKeyPem { get; set; }
    public required string TeamCertificatePem { get; set; }
}
