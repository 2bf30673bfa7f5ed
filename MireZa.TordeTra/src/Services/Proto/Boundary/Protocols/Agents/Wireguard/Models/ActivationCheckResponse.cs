/*
 * Deserialization target for a JSON object with one optional "status" string, left null when
 * absent.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

public class ActivationCheckResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }
}
