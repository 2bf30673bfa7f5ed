using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;

/// <summary>
/// OpenVPN settings from GET /gateways/{id}/configs/ovpn. System.Text.Json ignores the attributes on
/// IVPNConfig, so the JSON names are repeated here.
/// </summary>
public class OVPNConfig : IVPNConfig
{
    [JsonPropertyName("recommended_gateway_id")]
    public string RecommendedGatewayId { get; set; }

    [JsonPropertyName("gw_private_ip")]
    public string GwPrivateIp { get; set; }

    [JsonPropertyName("vpn_username")]
    public string VpnUsername { get; set; }

    [JsonPropertyName("client_private_ip")]
    public string ClientPrivateIp { get; set; }

    [JsonPropertyName("interface_metric")]
    public int? InterfaceMetric { get; set; }

    [JsonPropertyName("vpn_password")]
    public string VpnPassword { get; set; }

    /// <summary>
    /// Port of OpenVPN's management interface on 127.0.0.1.
    /// </summary>
    [JsonPropertyName("management_port")]
    public int ManagementPort { get; set; }

    /// <summary>
    /// The whole .ovpn file, written to the config path as is.
    /// </summary>
    [JsonPropertyName("ovpn_config_data")]
    public string OvpnConfigData { get; set; }
}
