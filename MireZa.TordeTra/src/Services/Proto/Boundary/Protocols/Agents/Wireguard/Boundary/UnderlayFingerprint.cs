using System.Net.NetworkInformation;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

/// <summary>
/// A text that changes when the physical network changes: each interface that is up (not
/// loopback, not the TordeTra tunnel) with its addresses and gateways, in a stable order.
/// </summary>
public static class UnderlayFingerprint
{
    private const string TunnelName = "TordeTra";

    /// <summary>
    /// Null when the interfaces cannot be read.
    /// </summary>
    public static string? Compute()
    {
        try
        {
            var parts = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.Name != TunnelName)
                .Select(n =>
                {
                    var properties = n.GetIPProperties();
                    var addresses = properties.UnicastAddresses.Select(a => $"{a.Address}/{a.PrefixLength}").Order();
                    var gateways = properties.GatewayAddresses.Select(g => g.Address.ToString()).Order();
                    return $"{n.Name}={string.Join(",", addresses)};gw={string.Join(",", gateways)}";
                })
                .Order();
            return string.Join("|", parts);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
