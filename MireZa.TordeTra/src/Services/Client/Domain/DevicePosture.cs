/*
 * Two JSON data shapes describe a device to the server, with snake_case property names set by
 * JsonPropertyName. DevicePosture is the full form, with the lock-screen flag and the OS spec.
 * DevicePostureLight leaves both of those out.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using MireZa.TordeTra.Services.Client.Domain.Models;

namespace MireZa.TordeTra.Services.Client.Domain;
         
public class DevicePosture
{
    
    [JsonPropertyName("os")]
    public string Os { get; set; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; }
    
    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; }
    
    [JsonPropertyName("hostname")]
    public string Hostname { get; set; }
    
    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; }
    
    [JsonPropertyName("lock_screen")]
    public bool LockScreen { get; set; }
    
    /// <summary>
    /// Holds a JSON string rather than a plain version number. GetPosture fills it with the
    /// serialized OS version object, so readers receive nested JSON encoded as a string.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; }
    
    //OsSpecWin
    [JsonPropertyName("os_spec")]
    public string OsSpec { get; set; }
    /// <summary>
    /// The parameters run hostname, then appVersion. DevicePostureLight takes them the other way
    /// round, so two adjacent string arguments can be swapped without any compile error.
    /// </summary>
    public DevicePosture( string deviceName, string os ,  string deviceId, string hostname,string appVersion , bool lockScreen  , string version,
        string osSpec
        )
    {
        DeviceName = deviceName;
        Os = os;
        DeviceId = deviceId;
        Hostname = hostname;
        Version = version; 
        AppVersion = appVersion; 
        OsSpec = osSpec;
        LockScreen = lockScreen;
    }
}

public class DevicePostureLight
{
    [JsonPropertyName("os")]
    public string Os { get; set; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; }
    
    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; }
    
    [JsonPropertyName("hostname")]
    public string Hostname { get; set; }
    
    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; }
    
    [JsonPropertyName("version")]
    public string Version { get; set; }
    
    /// <summary>
    /// The order here is appVersion before hostname, the reverse of the DevicePosture constructor.
    /// </summary>
    public DevicePostureLight( string deviceName, string os ,  string deviceId,  string appVersion, string hostname , string version)
    {
        DeviceName = deviceName;
        AppVersion = appVersion;
        Os = os;
        DeviceId = deviceId;
        Hostname = hostname;
        Version = version;
    }
}
