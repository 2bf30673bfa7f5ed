/*
 * JSON record of a gateway that failed, holding its UUID and failure time. The parameterless
 * constructor lets System.Text.Json create instances when deserializing.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Domain
{
    public class FailedGateway
    {
        [JsonPropertyName("uuid")]
        public string Uuid { get; set; } = "";

        [JsonPropertyName("failed_at")]
        public long FailedAt { get; set; }

        public FailedGateway(){}
        
        public FailedGateway(string uuid, long failedAt)
        {
            Uuid = uuid;
            FailedAt = failedAt;
        }
    }
}
