/*
 * Describes what is to be checked on the device, as read from JSON: a geo-restriction flag, a list
 * of posture rules and a list of torrent process entries. Each Rule carries a uuid, a periodic
 * flag and one RuleDetail whose nullable booleans and arrays name the checks for that rule. File,
 * service, process and registry entries each carry their own uuid. The result types in
 * DevicePostureToCheck use the same JSON keys.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Client.Domain.Models
{
    public class DeviceRequirements
    {
        [JsonPropertyName("geo_restrictions")]
        public bool GeoRestrictions { get; set; }

        /// <summary>
        /// PeriodicCheck.GetPostureToCheck reads the Length of this array and of Torrents directly,
        /// so both must be present in the JSON, even if empty.
        /// </summary>
        [JsonPropertyName("device_posture_check")]
        public Rule[] DevicePostureCheck { get; set; }

        /// <summary>
        /// Reuses RunningProcess, so each torrent entry is a name plus a uuid, and PeriodicCheck
        /// collects the results as a list of CustomResult.
        /// </summary>
        [JsonPropertyName("torrents")]
        public RunningProcess[] Torrents { get; set; }
    }

    public class Rule
    {
        [JsonPropertyName("uuid")]
        public string Uuid { get; set; }
        [JsonPropertyName("run_periodically")]
        public bool RunPeriodically { get; set; }
        /// <summary>
        /// Despite the plural name, this is a single RuleDetail object that holds all checks for
        /// the rule.
        /// </summary>
        [JsonPropertyName("rules")]
        public RuleDetail Rules { get; set; }
    }

    public class RuleDetail
    {
        [JsonPropertyName("os_version")]
        public bool? OsVersion { get; set; }

        [JsonPropertyName("app_version")]
        public bool? AppVersion { get; set; }

        [JsonPropertyName("antivirus")]
        public bool? Antivirus { get; set; }

        [JsonPropertyName("disk_encryption_enabled")]
        public bool? DiskEncryptionEnabled { get; set; }

        /// <summary>
        /// Each entry names a path and key; the outcome comes back in RuleResult.Registry as a
        /// ResultRegistry with a uuid and the value read.
        /// </summary>
        [JsonPropertyName("registry")]
        public RegistryRule[] Registry { get; set; }

        [JsonPropertyName("smb1_disabled")]
        public bool? SMBv1Disabled { get; set; }

        [JsonPropertyName("firewall_enabled")]
        public bool? FirewallEnabled { get; set; }

        [JsonPropertyName("lock_screen_enabled")]
        public bool? LockScreenEnabled { get; set; }

        /// <summary>
        /// A string here, while the matching RuleResult.Domain is a bool?.
        /// </summary>
        [JsonPropertyName("domain")]
        public string Domain { get; set; }

        [JsonPropertyName("file_location")]
        public FileLocation[] FileLocation { get; set; }

        [JsonPropertyName("running_service")]
        public RunningService[] RunningService { get; set; }

        [JsonPropertyName("running_process")]
        public RunningProcess[] RunningProcess { get; set; }

    }

    public class FileLocation
    {
        [JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonPropertyName("uuid")]
        public string Uuid { get; set; }
    }

    public class RunningService
    {
        [JsonPropertyName("uuid")]
        public string Uuid { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    public class RunningProcess
    {
        [JsonPropertyName("uuid")]
        public string Uuid { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    public class RegistryRule 
    {
        [JsonPropertyName("uuid")]
        public string Uuid { get; set; }

        [JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonPropertyName("key")]
        public string Key { get; set; }
    }
}
