/*
 * Deserialization target for a JSON object whose "ip" string is required.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

public class PublicIpResult
{
    [JsonPropertyName("ip")]
    public required string Ip { get; set; }
}
