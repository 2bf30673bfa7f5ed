/*
 * Per-user settings from JSON; debug_mode stays false when the key is absent.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Client.Domain.Models
{
    public class UserData
    {
        [JsonPropertyName("debug_mode")]
        public bool DebugMode { get; set; }
    }
}
