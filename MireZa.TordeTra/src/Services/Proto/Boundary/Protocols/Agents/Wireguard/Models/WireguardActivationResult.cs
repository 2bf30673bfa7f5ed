/*
 * Deserializes the gateway's activation reply: peer keys, the client's public IP, ports, and
 * session timing settings. Members marked required must be present in the JSON. Members without
 * that mark take the defaults shown when the field is missing.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

public class WireguardActivationResult
{
    /// <summary>
    /// StartFullTunnel writes WgpPrivKey as the interface PrivateKey, WgsPubKey as the peer
    /// PublicKey and WgpPskKey as the PresharedKey. It also passes WgpPskKey to BeginSession.
    /// </summary>
    [JsonPropertyName("wgp_priv_key")]
    public required string WgpPrivKey { get; set; }
    [JsonPropertyName("wgp_psk_key")]
    public required string WgpPskKey { get; set; }
    /// <summary>
    /// When this is null, CheckActivation returns NotFound, and BeginSession receives an empty
    /// string.
    /// </summary>
    [JsonPropertyName("activation_uuid")]
    public string? ActivationUuid { get; set; }
    [JsonPropertyName("wgs_pub_key")]
    public required string WgsPubKey { get; set; }
    [JsonPropertyName("client_public_ip")]
    public required string ClientPublicIp { get; set; }
    [JsonPropertyName("status")]
    public int Status { get; set; }
    /// <summary>
    /// Seconds without a successful session exchange before the session routine gives up.
    /// </summary>
    [JsonPropertyName("inactivity_timeout")]
    public int InactivityTimeout { get; set; } = 180;
    [JsonPropertyName("wgm_port")]
    public required int WgmPort { get; set; }
    [JsonPropertyName("wgm_public_port")]
    public int WgmPublicPort { get; set; } = 51800;
    [JsonPropertyName("activation_check_timeout")]
    public int ActivationCheckTimeout { get; set; } = 30;
    [JsonPropertyName("reply_timeouts")]
    public List<int> ReplyTimeouts { get; set; } = [500, 1000, 2000, 4000, 8000];
    [JsonPropertyName("sess_ping_interval")]
    public int SessPingInterval { get; set; } = 5;
    [JsonPropertyName("sess_update_interval")]
    public int SessUpdateInterval { get; set; } = 60;
    [JsonPropertyName("public_ip_check_interval")]
    public int PublicIpCheckInterval { get; set; } = 30;
    [JsonPropertyName("sess_max_consecutive_failures")]
    public int SessMaxConsecutiveFailures { get; set; } = 3;
}
