/*
 * Result types for posture checks. CustomResult pairs a true or false outcome with the uuid of the
 * checked item, and ResultRegistry pairs a read registry value with a uuid. RuleResult gathers the
 * outcomes for one rule under that rule's uuid, with one nullable property per kind of check.
 * PeriodicCheck.CompareLists compares these objects field by field.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Client.Domain.Models
{
    /// <summary>
    /// Shared outcome type for file, service, process and torrent checks.
    /// </summary>
    public class CustomResult
    {
        public CustomResult(bool result, string uuid)
        {
            Result = result;
            Uuid = uuid;
        }

        [JsonPropertyName("result")]
        public bool Result { get; set; }


        [JsonPropertyName("uuid")]
        public string Uuid { get; set; }
    }

    /// <summary>
    /// Holds the raw string read for a registry rule rather than a boolean, so comparisons look at
    /// both Value and Uuid.
    /// </summary>
    public class ResultRegistry
    {
        public ResultRegistry(string value, string uuid)
        {
            Value = value;
            Uuid = uuid;
        }

        [JsonPropertyName("value")]
        public string Value { get; set; }

        [JsonPropertyName("uuid")]
        public string Uuid { get; set; }

    }

    /// <summary>
    /// Every property except Uuid is nullable, so a result can carry only the kinds of check it
    /// holds.
    /// </summary>
    public class RuleResult
    {
        [JsonPropertyName("uuid")]
        public string Uuid { get; set; }

        [JsonPropertyName("app_version")]
        public string? AppVersion { get; set; }

        [JsonPropertyName("disk_encryption_enabled")]
        public bool? DiskEncryptionEnabled { get; set; }

        [JsonPropertyName("antivirus")]
        public List<AntivirusResult>? Antivirus { get; set; }

        /// <summary>
        /// Uses global:: because inside MireZa.TordeTra the name TordeTra would resolve to
        /// MireZa.TordeTra first, not to the shared TordeTra namespace.
        /// </summary>
        [JsonPropertyName("os_version")]
        public global::TordeTra.Shared.Models.VersionWin? OsVersion { get; set; }

        [JsonPropertyName("registry")]
        public ResultRegistry[]? Registry { get; set; }

        [JsonPropertyName("smb1_disabled")]
        public bool? SMBv1Disabled { get; set; }

        [JsonPropertyName("firewall_enabled")]
        public bool? FirewallEnabled { get; set; }

        [JsonPropertyName("lock_screen_enabled")]
        public bool? LockScreenEnabled { get; set; }

        /// <summary>
        /// A yes-or-no outcome, while the matching RuleDetail.Domain is a string.
        /// </summary>
        [JsonPropertyName("domain")]
        public bool? Domain { get; set; }

        [JsonPropertyName("file_location")]
        public CustomResult[]? FileLocation { get; set; }

        [JsonPropertyName("running_service")]
        public CustomResult[]? RunningService { get; set; }

        [JsonPropertyName("running_process")]
        public CustomResult[]? RunningProcess { get; set; }
    }
}
