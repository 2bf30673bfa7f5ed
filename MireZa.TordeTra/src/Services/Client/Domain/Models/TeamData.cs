/*
 * Team-wide settings read from JSON: three check intervals and a lock screen timeout, all plain
 * ints, so a missing key leaves the value at 0.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Client.Domain.Models
{
    public class TeamData
    {
        [JsonPropertyName("device_posture_check_interval")]
        public int DevicePostureCheckInterval { get; set; }

        [JsonPropertyName("device_info_interval")]
        public int DeviceInfoInterval { get; set; }

        [JsonPropertyName("offline_device_posture_check_interval")]
        public int OfflineDevicePostureCheckInterval { get; set; }

        [JsonPropertyName("windows_lock_screen_timeout")]
        public int WindowsLockScreenTimeout { get; set; }

    }
}
