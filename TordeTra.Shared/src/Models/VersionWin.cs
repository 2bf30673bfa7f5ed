using System.Text.Json.Serialization;

namespace TordeTra.Shared.Models;

/// <summary>
/// The Windows version as read from the registry by OsVersionGetter.
/// </summary>
public class VersionWin
{
    [JsonPropertyName("edition")]
    public string? Edition { get; set; }

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";

    [JsonPropertyName("build_number")]
    public string? BuildNumber { get; set; }

    [JsonPropertyName("esu_enabled")]
    public bool EsuEnabled { get; set; }
}
