/*
 * The three VPN protocols an agent can implement.
 */
namespace MireZa.TordeTra.Services.Proto.Domain.Models;

public enum VPNAgents
{
    IKEv2,
    OpenVPN,
    WireGuard
}
