using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;

/// <summary>
/// WireGuard settings from GET /gateways/{id}/configs/wireguard; the keys themselves come from the
/// activation. The file name differs from the class name so that it cannot clash with the older
/// WireguardConfig.cs on case-insensitive file systems.
/// </summary>
public class WireGuardConfig : IVPNConfig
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

    [JsonPropertyName("client_private_mask")]
    public string ClientPrivateMask { get; set; }

    [JsonPropertyName("gw_id")]
    public int GwID { get; set; }

    [JsonPropertyName("gw_public_ip")]
    public string GwPublicIp { get; set; }

    [JsonPropertyName("wg_port")]
    public int WgPort { get; set; }

    [JsonPropertyName("allowed_ips")]
    public string[] AllowedIps { get; set; } = [];

    [JsonPropertyName("disallowed_ips")]
    public string[] DisallowedIps { get; set; } = [];

    [JsonPropertyName("allowed_domains")]
    public string[] AllowedDomains { get; set; } = [];

    [JsonPropertyName("disallowed_domains")]
    public string[] DisallowedDomains { get; set; } = [];

    [JsonPropertyName("dns")]
    public string[] Dns { get; set; } = [];

    /// <summary>
    /// PEM client certificate, its key and the team CA, for the gateway's management API.
    /// </summary>
    [JsonPropertyName("user_certificate")]
    public string? UserCertificate { get; set; }

    [JsonPropertyName("user_private_key")]
    public string? UserPrivateKey { get; set; }

    [JsonPropertyName("team_certificate")]
    public string? TeamCertificate { get; set; }
}
