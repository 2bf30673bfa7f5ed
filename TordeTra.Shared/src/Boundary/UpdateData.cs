using System.Text.Json.Serialization;

namespace TordeTra.Shared.Boundary;

/// <summary>
/// Where the manifest of an available update is, and from when its install is forced (an
/// invariant date, read as UTC; null when the update is not forced).
/// </summary>
public class UpdateData
{
    [JsonPropertyName("manifest_url")] public string ManifestUrl { get; set; }
    [JsonPropertyName("forced_update_after")] public string? ForcedUpdateAfter { get; set; }
}
