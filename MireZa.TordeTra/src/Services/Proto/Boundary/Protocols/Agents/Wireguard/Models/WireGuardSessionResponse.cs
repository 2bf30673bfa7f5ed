using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

/// <summary>
/// The gateway's decrypted reply to a session message: {"status":"ok|peer_not_found|…","data":{"sess_id","sess_rx","sess_tx"}}.
/// </summary>
public class WireGuardSessionResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("data")]
    public WireGuardSessionData? Data { get; set; }
}

public class WireGuardSessionData
{
    [JsonPropertyName("sess_id")]
    public string? SessId { get; set; }

    /// <summary>
    /// The session's byte counters so far at the gateway; a sess_start reply gives the baseline.
    /// </summary>
    [JsonPropertyName("sess_rx")]
    public ulong? SessRx { get; set; }

    [JsonPropertyName("sess_tx")]
    public ulong? SessTx { get; set; }
}
