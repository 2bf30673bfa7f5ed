/*
 * Holds a WireGuard connection config deserialized from JSON, with each property bound to a
 * snake_case key by its JsonPropertyName attribute.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;

public class WireguardConfig : IVpnConfigBase
{
    [JsonPropertyName("recommended_gateway_id")]
    public string RecommendedGatewayId { get; set; }

    [JsonPropertyName("client_private_ip")]
    public string ClientPrivateIp { get; set; }

    [JsonPropertyName("gw_private_ip")]
    public string GwPrivateIp { get; set; }

    [JsonPropertyName("vpn_username")]
    public string VpnUsername { get; set; }

    [JsonPropertyName("vpn_password")]
    public string VpnPassword { get; set; }

    [JsonPropertyName("ip_address")]
    public string IpAddress { get; set; }

    /// <summary>
    /// Stays null when the JSON has no interface_metric key.
    /// </summary>
    [JsonPropertyName("interface_metric")]
    public int? InterfaceMetric { get; set; } = null;

    [JsonPropertyName("gw_id")]
    public string GwId { get; set; }

    [JsonPropertyName("client_private_mask")]
    public string ClientPrivateMask { get; set; }

    [JsonPropertyName("gw_public_ip")]
    public string GwPublicIp { get; set; }

    /// <summary>
    /// A missing wg_port key leaves 0, while a JSON null fails deserialization because the type is
    /// not nullable.
    /// </summary>
    [JsonPropertyName("wg_port")]
    public int WgPort { get; set; }

    /// <summary>
    /// The allowed and disallowed lists arrive as single strings; any splitting into entries is
    /// left to the code that reads them.
    /// </summary>
    [JsonPropertyName("allowed_ips")]
    public string AllowedIps { get; set; }

    [JsonPropertyName("allowed_domains")]
    public string AllowedDomains { get; set; }

    [JsonPropertyName("disallowed_ips")]
    public string DisallowedIps { get; set; }

    [JsonPropertyName("disallowed_domains")]
    public string DisallowedDomains { get; set; }

    [JsonPropertyName("dns")]
    public string Dns { get; set; }

    /// <summary>
    /// Like WgPort, this defaults to 0 when wgm_port is absent.
    /// </summary>
    [JsonPropertyName("wgm_port")]
    public int WgmPort { get; set; }

    [JsonPropertyName("wgm_psk_key")]
    public string WgmPskKey { get; set; }
}
