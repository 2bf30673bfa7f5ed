/*
 * JSON shape of an API error body. APIBase reads Error to choose which exception to throw.
 */
using System.Text.Json.Serialization;

namespace TordeTra.Shared.API.Models;

public class ResponseBad
 {
     [JsonPropertyName("error")]
     public string? Error { get; set; }
     
     [JsonPropertyName("error_description")]
     public string? ErrorDescription { get; set; }
}
