namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

/// <summary>
/// One session's context: who speaks (the VPN username is the gateway's peer id, with the device
/// id), the per-direction keys, and the activation the gateway keys them by.
/// </summary>
public record WireGuardSecurityInfo(string Username, byte[] C2sKey, byte[] S2cKey, string ActivationId, string DevId)
{
    public string PeerId => Username;
}
