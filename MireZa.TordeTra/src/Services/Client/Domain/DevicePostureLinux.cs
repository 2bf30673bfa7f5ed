/*
 * Collects a Linux device's posture for the client service: the distribution name and release from
 * /etc/os-release, the manufacturer and product name from dmidecode, whether the device account
 * has a password in /etc/shadow, the antivirus processes that are running, and the firewall state
 * from CmdClient. GetPosture and GetPostureLight put VersionLinux and OsSpecLinux into the models
 * they return as JSON strings. GetDevicePostureCheck fills RuleResults from the same sources. The
 * lockScreen field is state shared between calls: UpdateLockScreenStatus sets it and
 * GetDevicePostureCheck only reads it, so a rule check reports what the last GetPosture or
 * UpdateLockScreenStatus call found, or false before any such call. Read and process failures are
 * logged at debug level, and the affected values keep their defaults.
 */
using TordeTra.Shared;
using TordeTra.Shared.Models;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Client.Domain.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace MireZa.TordeTra.Services.Client.Domain;

/// <summary>
/// Holds the name and release as parsed by GetOsLinux, serialized with the keys "name" and
/// "os_version" into the posture's version string.
/// </summary>
public class VersionLinux(string name, string osVersion)
{
    [JsonPropertyName("name")] 
    public string Name { get; set; } = name;

    [JsonPropertyName("os_version")] 
    public string OsVersion { get; set; } = osVersion;
}

/// <summary>
/// Holds the antivirus names found running and the firewall flag. GetPosture serializes it as the
/// posture's OS spec string, and GetDevicePostureCheck reads its properties directly.
/// </summary>
public class OsSpecLinux(List<AntivirusResult> antivirus, bool firewallEnabled)
{
    [JsonPropertyName("antivirus")]
    public List<AntivirusResult> Antivirus { get; set; } = antivirus;
    
    [JsonPropertyName("firewall_enabled")]
    public bool FirewallEnabled { get; set; } = firewallEnabled;

}


public class DevicePostureLinux : IDevicePosture
{
    private readonly Logger _logger;
    private readonly InternetConnection _internetConnection;
    private readonly CmdClient _cmdClient;
    /// <summary>
    /// True when the device account has a non-empty password field in /etc/shadow. Only
    /// UpdateLockScreenStatus writes it, and it keeps its earlier value when the account line is
    /// missing or the file can't be opened.
    /// </summary>
    bool lockScreen;
    private DeviceIdentifierGetter _deviceIdentifierGetter;

    public DevicePostureLinux(Logger logger, 
        InternetConnection internetConnection,
        CmdClient cmdClient,
        DeviceIdentifierGetter deviceIdentifierGetter)
    {
        _deviceIdentifierGetter = deviceIdentifierGetter;
        _logger = logger;
        _internetConnection = internetConnection;
        _cmdClient = cmdClient;
        _logger.Info("DeviceInventoryLinux");
    }

    public void UpdateThresholdLockScreen(int lockScreenTimeout)
    {
    }
    
    /// <summary>
    /// Scans /etc/shadow for the line that starts with the username followed by a colon, so "bob"
    /// does not match a "bobby:" line, and stops at the first match. Opening /etc/shadow normally
    /// needs root; when it fails, the exception is logged and lockScreen is left as it was. userSid
    /// is not used.
    /// </summary>
    public void UpdateLockScreenStatus(string deviceAccountUsername, string userSid)
    {
        try
        {
            string path = "/etc/shadow";
            
            using (var fs = new FileStream(path, FileMode.Open))
            {
                using (var sr = new StreamReader(fs))
                {
                    var content = sr.ReadLine();
                    
                    while (content != null)
                    {
                        if (content.StartsWith(deviceAccountUsername + ":"))
                        {
                            var splits = content.Split(':');
                            
                            // The second colon-separated field holds the password hash. For
                            // example, "bob:$6$xyz:19000:0:::" sets true, "bob::19000" sets false,
                            // and a line with fewer than three fields also sets false.
                            if(splits.Length > 2 && splits[1].Length > 0)
                            {
                                lockScreen = true;
                                break;
                            }
                            
                            lockScreen = false;
                            break;
                        }
                        
                        content = sr.ReadLine();
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.Debug(e);
        }
    }

    /// <summary>
    /// Reads NAME, VERSION_ID and BUILD_ID from /etc/os-release. Each value is the piece after the
    /// first '=' with its double quotes trimmed, so VERSION_ID="22.04" gives 22.04, and PRETTY_NAME
    /// lines are skipped because they don't start with NAME. When reading fails, the values parsed
    /// so far are returned, which may be empty strings.
    /// </summary>
    VersionLinux GetOsLinux()
    {
        String name = "";
        String osVersion = "";
        String buildId = "";
        
        try
        {
            string path = "/etc/os-release";
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                using (var sr = new StreamReader(fs))
                {
                    var content = sr.ReadLine();
                    
                    while (content != null)
                    {
                        if (content.StartsWith("NAME"))
                        {
                            name = content.Split('=')[1].Trim('"');
                        }
                        else if (content.StartsWith("VERSION_ID"))
                        {
                            osVersion = content.Split('=')[1].Trim('"');
                        }
                        else if (content.StartsWith("BUILD_ID"))
                        {
                            buildId = content.Split('=')[1].Trim('"');
                        }
                        content = sr.ReadLine();
                    }
                }
            }

            // Without VERSION_ID, BUILD_ID is used instead, and it may also be empty.
            if (osVersion == "")
            {
                osVersion = buildId;
            }
        }
        catch (Exception e)
        {
            _logger.Debug(e);
        }

        return new VersionLinux(name, osVersion);
    }

    
    /// <summary>
    /// Reads the OS version first, then refreshes lockScreen from /etc/shadow so the value passed
    /// to DevicePosture is current. It then builds the device name from dmidecode and gets
    /// antivirus and firewall state from GetOperationSystemSpec.
    /// </summary>
    public async Task<DevicePosture> GetPosture(string deviceID, string appVersion,
        string deviceAccountUsername, string userSid,
        List<Antivirus> avList = null)
    {
        _logger.Debug("Inventory username "+ deviceAccountUsername);
        string hostname = Environment.MachineName;
        string os = "Linux";
        string deviceName = "";
        VersionLinux versionLinux = GetOsLinux();
        UpdateLockScreenStatus(deviceAccountUsername, userSid);

        try
        {
            // dmidecode -t1 prints the system-information table; it runs through /bin/sh -c with
            // the command wrapped in double quotes.
            string? cmd = "dmidecode -t1";
            using Process proc = new Process();
            proc.StartInfo.FileName = "/bin/sh";
            proc.StartInfo.Arguments = "-c \" " + cmd + " \"";
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.Start();
            
            while (!proc.StandardOutput.EndOfStream)
            {
                string? output = proc.StandardOutput.ReadLine();
                // The Manufacturer and Product Name values are appended in output order, each
                // followed by a space. For example, "Manufacturer: Dell Inc." and then "Product
                // Name: XPS 13" give "Dell Inc. XPS 13 ". Splitting on ':' keeps only the text up
                // to any second colon.
                if(output.Contains("Manufacturer"))
                {
                    string[] split = output.Split(':');
                    deviceName = deviceName + split[1].Trim() + " ";
                } 
                else if(output.Contains("Product Name"))
                {
                    string[] split = output.Split(':');
                    deviceName = deviceName + split[1].Trim() + " ";
                }
            }
            // Reached only after stdout has hit end-of-stream, so the process has already closed
            // its output.
            proc.WaitForExit();
        }
        catch (Exception e)
        {
            _logger.Debug(e);
        }

        OsSpecLinux osSpecLinux = await GetOperationSystemSpec(avList);

        return new DevicePosture(deviceName, os, deviceID, hostname, appVersion, lockScreen, 
            JsonSerializer.Serialize(versionLinux), JsonSerializer.Serialize(osSpecLinux));
    }

    /// <summary>
    /// Produces the same device name and OS version as GetPosture without lock screen, antivirus or
    /// firewall, so it neither reads /etc/shadow nor changes lockScreen.
    /// </summary>
    public DevicePostureLight GetPostureLight(string deviceID, string appVersion, string userSid)
    {
        string hostname = Environment.MachineName;
        string os = "Linux";
        string deviceName = "";
        VersionLinux versionLinux = GetOsLinux();

        try
        {
            string? cmd = "dmidecode -t1";
            using Process proc = new Process();
            proc.StartInfo.FileName = "/bin/sh";
            proc.StartInfo.Arguments = "-c \" " + cmd + " \"";
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.Start();
            
            while (!proc.StandardOutput.EndOfStream)
            {
                string? output = proc.StandardOutput.ReadLine();
                if(output.Contains("Manufacturer"))
                {
                    string[] split = output.Split(':');
                    deviceName = deviceName + split[1].Trim() + " ";
                } 
                else if(output.Contains("Product Name"))
                {
                    string[] split = output.Split(':');
                    deviceName = deviceName + split[1].Trim() + " ";
                }
            }
            proc.WaitForExit();
        }
        catch (Exception e)
        {
            _logger.Debug(e);
        }

        return new DevicePostureLight(deviceName, os, deviceID, appVersion, hostname,
            JsonSerializer.Serialize(versionLinux));
    }
    /// <summary>
    /// Each entry's ProcessName is checked against the running processes. Several entries may share
    /// one AntivirusName, for example two process names for one product, and the exists list keeps
    /// that name from being added twice. When avList is null the antivirus list is empty, and a
    /// firewall query that throws leaves firewallEnabled false.
    /// </summary>
    private async Task<OsSpecLinux> GetOperationSystemSpec(List<Antivirus> avList = null)
    {
        List<AntivirusResult> av =  new List<AntivirusResult>();
        bool firewallEnabled = false;

        if (avList != null)
        {
            List<string> exists = new List<string>();
            
            foreach (var antivirus in avList)
            {
                if (CheckProcessRunning(antivirus.ProcessName) && !exists.Contains(antivirus.AntivirusName))
                {
                    exists.Add(antivirus.AntivirusName);
                    av.Add(new AntivirusResult(antivirus.AntivirusName, null));
                }
            }
        }

        try
        {
            firewallEnabled = _cmdClient.GetFirewallStatus();
        }
        catch (Exception e)
        {
            _logger.Debug(e);
        }
        
        
        return new OsSpecLinux( 
            av,
            firewallEnabled
        );
    }
    
    public string GetDeviceUUID()
    {
        return _deviceIdentifierGetter.GetUUID();
    }
    /// <summary>
    /// Linux has no security center to ask, so, as on a Windows server, the antivirus comes from the
    /// API's process list (ClientService fetches it only for devices that are not clients).
    /// </summary>
    public bool IsClient(string userSid)
    {
        return false;
    }

    /// <summary>
    /// Parses the file the same way as GetOsLinux but joins name and version with no separator, so
    /// "Ubuntu" and "22.04" give "Ubuntu22.04". Any read error returns "UnknownLinuxOS" instead of
    /// partial values.
    /// </summary>
    public string GetOS()
    {
        String name = "";
        String osVersion = "";
        String buildId = "";
        
        try
        {
            string path = "/etc/os-release";
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                using (var sr = new StreamReader(fs))
                {
                    var content = sr.ReadLine();
                    
                    while (content != null)
                    {
                        if (content.StartsWith("NAME"))
                        {
                            name = content.Split('=')[1].Trim('"');
                        }
                        else if (content.StartsWith("VERSION_ID"))
                        {
                            osVersion = content.Split('=')[1].Trim('"');
                        }
                        else if (content.StartsWith("BUILD_ID"))
                        {
                            buildId = content.Split('=')[1].Trim('"');
                        }
                        content = sr.ReadLine();
                    }
                }
            }

            if (osVersion == "")
            {
                osVersion = buildId;
            }

            return name + osVersion;
        }
        catch (Exception e)
        {
            _logger.Debug(e);
            return "UnknownLinuxOS";
        }
    }
    /// <summary>
    /// File.Exists reports false both for missing paths and for paths it cannot access, so a false
    /// result doesn't tell these cases apart.
    /// </summary>
    bool CheckFileLocation(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                return true;
            }

            return false;
        }
        catch (Exception e)
        {
            _logger.Error(e);
            return false;
        }
    }

    /// <summary>
    /// Any process with a matching name counts as running; if the processes can't be listed, the
    /// error is logged and false is returned.
    /// </summary>
    bool CheckProcessRunning(string processName)
    {
        try
        {
            Process[] p = Process.GetProcessesByName(processName);
        
            if (p.Length > 0)
            {
                return true;
            }
            return false; 
        }
        catch (Exception e)
        {
            _logger.Error(e);
            return false;
        }
    }
    
    bool CheckServiceRunning(string serviceName)
    {
        return _cmdClient.CheckServiceRunning(serviceName);
    }

    /// <summary>
    /// Returns one RuleResult at each rule's index. On the first run every rule is evaluated; on
    /// later runs only rules with RunPeriodically are, and the other slots stay null.
    /// GetOperationSystemSpec is called without an antivirus list here, so Antivirus results are an
    /// empty list. The lock-screen value is not refreshed by this method.
    /// </summary>
    public async Task<RuleResult[]> GetDevicePostureCheck(Rule[] rules, bool firstTime, string appVersion, string userSid)
    {
        OsSpecLinux osSpec = await GetOperationSystemSpec();
        VersionLinux linux = GetOsLinux();
        RuleResult[] rulesResult = new RuleResult[rules.Length];
        
        for (int i = 0; i < rules.Length; i++)
        {
            // The condition reduces to firstTime || RunPeriodically.
            if (firstTime || !firstTime && rules[i].RunPeriodically)
            {
                rulesResult[i] = new RuleResult();
                rulesResult[i].Uuid = rules[i].Uuid;
                RuleDetail rule = rules[i].Rules;
                // A rule without detail still gets a result, holding only its Uuid.
                if (rule == null)
                {
                    continue;
                }

                // Each check runs only when its field in the rule detail is non-null, so a result
                // carries just the fields its rule asked for.
                if (rule.OsVersion != null)
                {
                    // The release goes with the distribution's name; the running kernel stands in
                    // for the build number. No platform: not a Windows client edition (IsClient).
                    rulesResult[i].OsVersion = new VersionWin
                    {
                        Edition = (linux.Name + " " + linux.OsVersion).Trim(),
                        BuildNumber = _cmdClient.KernelVersion()
                    };
                }

                if (rule.AppVersion != null)
                {
                    rulesResult[i].AppVersion = appVersion;
                }

                if (rule.Antivirus != null)
                {
                    rulesResult[i].Antivirus = osSpec.Antivirus;
                }

                if (rule.DiskEncryptionEnabled != null)
                {
                    // Disk encryption is checked only for the root filesystem.
                    rulesResult[i].DiskEncryptionEnabled = _cmdClient.GetDiskEncryption("/");
                }

                if (rule.FirewallEnabled != null)
                {
                    rulesResult[i].FirewallEnabled = osSpec.FirewallEnabled;
                }

                if (rule.LockScreenEnabled != null)
                {
                    rulesResult[i].LockScreenEnabled = lockScreen;
                }

                // Each file, service or process entry maps to a CustomResult carrying that entry's
                // own Uuid, in input order.
                if (rule.FileLocation != null && rule.FileLocation.Length > 0)
                {
                    rulesResult[i].FileLocation = rule.FileLocation
                        .Select(f => new CustomResult(CheckFileLocation(f.Path), f.Uuid)).ToArray();
                }

                if (rule.RunningService != null && rule.RunningService.Length > 0)
                {
                    rulesResult[i].RunningService = rule.RunningService
                        .Select(s => new CustomResult(CheckServiceRunning(s.Name), s.Uuid)).ToArray();
                }

                if (rule.RunningProcess != null && rule.RunningProcess.Length > 0)
                {
                    rulesResult[i].RunningProcess = rule.RunningProcess
                        .Select(p => new CustomResult(CheckProcessRunning(p.Name), p.Uuid)).ToArray();
                }
            }
        }
        
        return rulesResult;
    }
    
    /// <summary>
    /// Returns one CustomResult per rule, in order, telling whether a process with the rule's Name
    /// is running; a null array throws on the foreach.
    /// </summary>
    public List<CustomResult> GetTorrents(RunningProcess[] rules)
    {
        List<CustomResult> list = new List<CustomResult>();
        foreach (var rule in rules)
        {
            bool status = CheckProcessRunning(rule.Name);
            list.Add(new CustomResult(status, rule.Uuid));
        }
        return list;
    }
}
