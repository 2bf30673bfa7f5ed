using System.Text.Json.Serialization;

namespace MitaZo.TordeTra.Update.Domain.Models;

/// <summary>
/// The signed description of an update package. It is stored with the pending update and sent to
/// the client as JSON.
/// </summary>
public class UpdateManifest
{
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("full_version")] public string FullVersion { get; set; }
    [JsonPropertyName("channel")] public string? Channel { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    // SHA-256 of the package, hex
    [JsonPropertyName("checksum")] public string Checksum { get; set; }
    // Thumbprint of the certificate the package must be code-signed with
    [JsonPropertyName("thumbprint")] public string? Thumbprint { get; set; }
}
