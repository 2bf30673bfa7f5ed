/*
 * Wraps a device token string so it serializes as a JSON object with a single device_token field.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Client.Domain.Models
{
    public class DeviceLoginToken
    {
        public DeviceLoginToken(string deviceToken) 
        { 
            DeviceToken = deviceToken;
        }
        [JsonPropertyName("device_token")]
        public string DeviceToken { get; set; }
    }
}
