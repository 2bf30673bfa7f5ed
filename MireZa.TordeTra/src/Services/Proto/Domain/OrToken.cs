/*
 * JSON shape of a token with its type, value and expiry, mapped to snake_case property names;
 * expires_at is read as a 32-bit int.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Domain
{
    public class OrToken
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("token")]
        public string Token { get; set; }

        [JsonPropertyName("expires_at")]
        public int ExpiresAt { get; set; }
	}
}
