/*
 * Result payload that uses the same JSON keys as DeviceRequirements: a geo-restriction flag,
 * per-rule posture results and torrent check results.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Client.Domain.Models
{
    public class DevicePostureCheck
    {
        [JsonPropertyName("geo_restrictions")]
        public bool GeoRestrictions { get; set; }

        [JsonPropertyName("device_posture_check")]
        public RuleResult[] DevicePosture_check { get; set; }

        [JsonPropertyName("torrents")]
        public List<CustomResult> Torrents { get; set; }

        /// <summary>
        /// Stores the arguments as given, with no null checks, so callers may pass null for the
        /// rule or torrent results.
        /// </summary>
        public DevicePostureCheck(bool geoRestrictions, RuleResult[] devicePosture_check, List<CustomResult> torrents)
        {
            GeoRestrictions = geoRestrictions;
            DevicePosture_check = devicePosture_check;
            Torrents = torrents;
        }
    }
}
