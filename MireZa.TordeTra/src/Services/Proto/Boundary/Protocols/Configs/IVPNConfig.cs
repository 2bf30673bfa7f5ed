/*
 * Describes the gateway and addressing data a VPN connection needs, with attributes giving each
 * property's snake_case JSON key.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;

public interface IVPNConfig
{
    [JsonPropertyName("recommended_gateway_id")]
    public string RecommendedGatewayId { get; set; }

    [JsonPropertyName("gw_private_ip")]
    public string GwPrivateIp { get; set; }

    [JsonPropertyName("vpn_username")]
    public string VpnUsername { get; set; }

    [JsonPropertyName("client_private_ip")]
    public string ClientPrivateIp { get; set; }

    /// <summary>
    /// Nullable so a config can carry no metric; IAgent.StartMonitoring takes the same int?.
    /// </summary>
    [JsonPropertyName("interface_metric")]
    public int? InterfaceMetric { get; set; }
}
