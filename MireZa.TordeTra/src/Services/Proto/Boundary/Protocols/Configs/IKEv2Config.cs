using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;

/// <summary>
/// IKEv2 settings from GET /gateways/{id}/configs/ikev2; the JSON names of IVPNConfig are repeated
/// because System.Text.Json ignores them on the interface.
/// </summary>
public class IKEv2Config : IVPNConfig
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
    /// The gateway's host name, written as the phonebook entry's PhoneNumber.
    /// </summary>
    [JsonPropertyName("hostname")]
    public string Hostname { get; set; }
}
