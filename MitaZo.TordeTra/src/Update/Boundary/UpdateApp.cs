using System.Text.Json.Serialization;
using TordeTra.Shared.Boundary;

namespace MitaZo.TordeTra.Update.Boundary;

/// <summary>
/// The answer of POST /updates/app; Data is null when no update is available.
/// </summary>
public class UpdateApp
{
    [JsonPropertyName("update_available")] public bool UpdateAvailable { get; set; }
    [JsonPropertyName("data")] public UpdateData? Data { get; set; }
}
