/*
 * Declares the connection fields every protocol config shares; OpenVPN.Connect reads the VPN
 * username and password through this interface.
 */
namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;

public interface IVpnConfigBase
{
    public string RecommendedGatewayId { get; set; }
    public string ClientPrivateIp { get; set; }
    public string GwPrivateIp { get; set; }
    public string VpnUsername { get; set; }
    public string VpnPassword { get; set; }
    public string IpAddress { get; set; }
    public int? InterfaceMetric { get; set; }
}
