/*
 * JSON shape of an antivirus entry, pairing a product name with a process name under snake_case
 * keys through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Client.Domain.Models
{
    public class Antivirus
    {
        [JsonPropertyName("antivirus_name")]
        public string AntivirusName { get; set; }

        [JsonPropertyName("process_name")]
        public string ProcessName { get; set; }
    }

}
