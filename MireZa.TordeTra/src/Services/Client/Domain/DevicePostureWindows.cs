/*
 * Gathers Windows posture data: host and device names, OS version, a cached lock-screen flag, and
 * an OS spec covering antivirus, firewall, BitLocker, pending updates and SMBv1. It also turns
 * server rules into per-rule measurements. GetPosture and GetDevicePostureCheck both build the
 * spec through GetOperationSystemSpec. In this class only GetPosture refreshes _lockScreen through
 * UpdateLockScreenStatus, so rule checks report whatever value was cached last. That refresh is
 * throttled by _threshold and _lastExecutionTime and is forced again when the user SID changes.
 * Most probes catch their own exceptions and fall back to a fixed value, so one failure does not
 * abort the whole posture.
 */
using System.Text.Encodings.Web;
using MireZa.TordeTra.Services.Client.Domain.Models;
using System.Text.Json;
using System.Text.Json.Serialization;
using TordeTra.Shared;
using System.ServiceProcess;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography;
using TordeTra.Shared.Models;
using Microsoft.Win32;
using MireZa.TordeTra.Main;
using Microsoft.Extensions.Hosting;

namespace MireZa.TordeTra.Services.Client.Domain;

[SupportedOSPlatform("windows")]
public class DevicePostureWindows : IDevicePosture
{
    private readonly Logger _logger;
    private readonly InternetConnection _internetConnection;
    /// <summary>
    /// The lock-screen result shared by GetPosture and GetDevicePostureCheck. It reads false until
    /// UpdateLockScreenStatus has evaluated a local or domain user.
    /// </summary>
    private bool _lockScreen;
    private readonly DeviceIdentifierGetter _deviceIdentifierGetter;
    private readonly OsVersionGetter _versionGetter;
    /// <summary>
    /// Null until the first lock-screen evaluation, which makes that first call always run the
    /// check.
    /// </summary>
    private DateTime? _lastExecutionTime;
    /// <summary>
    /// The minimum gap between lock-screen evaluations for the same user. It defaults to 360
    /// minutes and is replaced by UpdateThresholdLockScreen.
    /// </summary>
    private TimeSpan _threshold = TimeSpan.FromMinutes(360);
    /// <summary>
    /// The SID used at the last lock-screen evaluation, compared on each call to detect a user
    /// switch.
    /// </summary>
    private string? _lastUserSID;
    /// <summary>
    /// Makes GetDeviceName log the DeviceNameNullException for the MachineName fallback only once
    /// per instance; the plain fallback message still logs on every call.
    /// </summary>
    private bool _deviceNameFallbackReported;

    public DevicePostureWindows(Logger logger, InternetConnection internetConnection, DeviceIdentifierGetter deviceIdentifierGetter, OsVersionGetter osVersionGetter)
    {
        _deviceIdentifierGetter = deviceIdentifierGetter;
        _versionGetter = osVersionGetter;
        _logger = logger;
        _internetConnection = internetConnection;
        _logger.Info($"DeviceInventoryWindows");
        _lastExecutionTime = null;
        _lastUserSID = null;
        _lockScreen = false;
    }

    /// <summary>
    /// Joins "Windows" and the four-part version with no separator. For example, version
    /// 10.0.19045.0 gives "Windows10.0.19045.0".
    /// </summary>
    public string GetOS()
    {
        var ver = Environment.OSVersion.Version.ToString();
        return $"Windows" + ver;
    }

    /// <summary>
    /// The value is taken as minutes. For example, 15 means the lock screen is re-evaluated at most
    /// every 15 minutes unless the SID changes. A value of 0 makes every call re-evaluate, because
    /// the elapsed time is always &gt;= 0.
    /// </summary>
    public void UpdateThresholdLockScreen(int lockScreenTimeout)
    {
        _threshold = TimeSpan.FromMinutes(lockScreenTimeout);
    }

    /// <summary>
    /// The lock-screen status is refreshed before the object is built, so the _lockScreen passed in
    /// reflects this user and this interval. Passing true runs the OS update check. The avList is
    /// used only on non-client platforms.
    /// </summary>
    public async Task<DevicePosture> GetPosture(string deviceID, string appVersion, string deviceAccountUsername, string userSid, List<Antivirus>? avList = null)
    {
        string hostname = Dns.GetHostName();
        IPHostEntry hostEntry = Dns.GetHostEntry(hostname);
        // The DNS-resolved name is upper-cased here but not in GetPostureLight, so the two
        // payloads can report the same host in different case.
        string hostName = hostEntry.HostName.ToUpper();
        var os = "Windows" ;
        // GetDeviceName falls back to Environment.MachineName, so this throw applies only if that
        // fallback is also null.
        var deviceName = GetDeviceName() ?? throw new DeviceNameNullException("DeviceNameNullException");

        UpdateLockScreenStatus(deviceAccountUsername, userSid);
        var osSpec = await GetOperationSystemSpec(userSid, true, avList);
        var osVersion = _versionGetter.OsVersion(userSid);
        return new DevicePosture( deviceName, os ,   deviceID, hostName,
            appVersion, _lockScreen  ,
            JsonSerializer.Serialize(osVersion),
            JsonSerializer.Serialize(osSpec));
    }
    
    /// <summary>
    /// A cheaper variant with no lock-screen check and no OS spec, so no WMI antivirus, BitLocker
    /// or update queries run. The hostname keeps its DNS case.
    /// </summary>
    public DevicePostureLight GetPostureLight(string deviceID, string appVersion, string userSid)
    {
        string hostname = Dns.GetHostName();
        IPHostEntry hostEntry = Dns.GetHostEntry(hostname);
        string hostName = hostEntry.HostName;
        var os = "Windows";
        var deviceName = GetDeviceName() ?? throw new DeviceNameNullException("DeviceNameNullException");
        
        var osVersion = _versionGetter.OsVersion(userSid);
        return new DevicePostureLight(deviceName, os, deviceID, appVersion, hostName,
            JsonSerializer.Serialize(osVersion)
        );
    }

    public string GetDeviceUUID()
    {
        return _deviceIdentifierGetter.GetUUID();
    }
 
    public bool IsClient(string userSid)
    { 
        // Compares the Platform reported by OsVersion with "client", ignoring case.
        // GetOperationSystemSpec uses the result to choose between SecurityCenter2 and
        // process-based antivirus detection.
        return _versionGetter.OsVersion(userSid).Platform.Equals("client", StringComparison.OrdinalIgnoreCase);
    }

    public void UpdateLockScreenStatus(string deviceAccountUsername, string userSid)
    {
        DateTime currentTime = DateTime.UtcNow;

        // Re-evaluates on the first call, after _threshold has elapsed, or when the SID differs
        // from the last one. A last SID of "" never counts as a change. For example, with a
        // 360-minute threshold, a check at 08:00 and a call at 10:00 for the same SID is skipped,
        // while a different SID runs again.
        if (_lastExecutionTime == null || currentTime - _lastExecutionTime >= _threshold 
                                       || (_lastUserSID != "" && _lastUserSID != userSid))
        {
            // Both markers are stored before the check runs, so a check that throws still waits
            // the full threshold before retrying for the same SID.
            _lastUserSID = userSid;
            _lastExecutionTime = currentTime; // Update the last execution time

            // For a local account, the flag is true only when validation with an empty password
            // fails. Accounts that IsLocalUser does not confirm as local skip this test and are
            // reported as true below.
            if (IsLocalUser(userSid, deviceAccountUsername))
            {
                try
                {
                    // Local users are tested by validating their name with an empty password
                    // against the local machine. If the empty password is accepted, the account
                    // has no password and the lock screen protects nothing.
                    string password = "";
                    using PrincipalContext principalContext = new PrincipalContext(ContextType.Machine);
                    // Attempt to validate user credentials

                    bool credentialsMatch = principalContext.ValidateCredentials(deviceAccountUsername, password);

                    // If no exception is thrown, credentials were validated
                    _lockScreen = !credentialsMatch;
                }
                catch (System.IO.FileNotFoundException argEx)
                {
                    // The three handlers give different outcomes. FileNotFoundException counts as
                    // protected (true), while PrincipalOperationException and any other exception
                    // count as unprotected (false).
                    _logger.Debug($"LockScreen err message: {argEx.Message}");
                    _logger.Debug($"LockScreen err stack trace: {argEx.StackTrace}");
                    _logger.Debug(argEx);
                    _lockScreen = true;
                } 
                catch (PrincipalOperationException nfEx)
                {
                    _logger.Debug(nfEx);
                    _lockScreen = false;
                }
                catch (Exception e)
                {
                    _lockScreen = false;
                    _logger.Info(e);
                }

                _logger.Info($"LockScreenLocalUser ActualValue:{_lockScreen}");
                // Returning here keeps the local result from being overwritten by the domain
                // branch below.
                return;
            }
            
            // Any account not confirmed as local, including one with no Win32_Account match, is
            // reported as having a lock screen without testing.
            _lockScreen = true;

            _logger.Info($"LockScreenDomainUser ActualValue:{_lockScreen}");
            return;
        }

        _logger.Info($"SkipLockScreen LastValue:{_lockScreen}");
    }

    /// <summary>
    /// Looks up Win32_Account rows by name, doubling backslashes and escaping single quotes before
    /// placing the name in the WQL string literal. A row counts only if its SID equals the given
    /// SID. It is then local when its Domain equals the machine name, ignoring case: Domain "PC1"
    /// on machine "PC1" is local, Domain "CORP" is not. No SID match returns false. A WMI exception
    /// returns true, which sends the caller into the empty-password test.
    /// </summary>
    private bool IsLocalUser(string sid, string username)
    {
        try
        {
            // Query for the user account
            string escapedUsername = username?.Replace("\\", "\\\\").Replace("'", "\\'");
            string query = $"SELECT Name, Domain, SID FROM Win32_Account WHERE Name='{escapedUsername}'";

            // Create a ManagementObjectSearcher to execute the query
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                // Iterate through each matching user account
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Get the SID of the user account
                    string userSID = obj["SID"]?.ToString();
                    string domain = obj["Domain"]?.ToString();

                    // If the SIDs match, it's a local user
                    if (userSID == sid)
                    {

                        string machine = Environment.MachineName;
                        return string.Equals(domain, machine, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
        }
        catch (Exception ex)
        { 
            _logger.Error(ex);
            return true;
        }

        // If no matching user is found, it's not a local user
        return false;
    }

    /// <summary>
    /// Returns true when SMBv1 counts as enabled. Only the first WMI row is read. InstallState 1
    /// returns true at once; any other state, or no row at all, falls through to the registry. A
    /// WMI exception returns true. In the registry, a non-zero SMB1 value means enabled. A missing
    /// key or value, or a registry exception, returns false.
    /// </summary>
    private bool GetSmbV1Status()
    {
        // Preferred check: Get the SMB1 protocol feature state
        try
        {
            const string query = "SELECT InstallState FROM Win32_OptionalFeature WHERE Name='SMB1Protocol'";
            using (var searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    int installState = Convert.ToInt32(obj["InstallState"]);
                    // InstallState 1 means it is enabled.
                    if (installState == 1) return true;
                    break;
                }
            }
        }
        catch (Exception)
        {
            return true;
        }

        // Fallback: Check registry parameter for completeness
        try
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters"))
            {
                var smb1Val = key?.GetValue("SMB1");
                if (smb1Val != null)
                {
                    return Convert.ToInt32(smb1Val) != 0;
                }
            }
        }
        catch (Exception)
        {
            return false;
        }

        // Default to disabled if we cannot read SMB1 info.
        return false;
    }
    
    /// <summary>
    /// Tries the BIOS key first and then SystemInformation, stopping at the first non-empty result.
    /// The manufacturer and model are joined by a space and trimmed: "Maker" and "Model 7" give
    /// "Maker Model 7", and only "Model 7" gives "Model 7". If both keys yield nothing, it falls
    /// back to Environment.MachineName.
    /// </summary>
    private string? GetDeviceName()
    {
        string? deviceName = null;
        string[] registryPaths = new[]
        {
            @"HARDWARE\DESCRIPTION\System\BIOS",
            @"SYSTEM\CurrentControlSet\Control\SystemInformation"
        };

        foreach (string path in registryPaths)
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(path))
            {
                if (key != null)
                {
                    string? manufacturer = GetRegistryValueSafely(key, "SystemManufacturer");
                    string? model = GetRegistryValueSafely(key, "SystemProductName");

                    if (manufacturer != null || model != null)
                    {
                        deviceName = $"{manufacturer} {model}".Trim();
                    }
                }
            }

            if (!string.IsNullOrEmpty(deviceName))
            {
                _logger.Info("DeviceName resolved from registry (" + (path == registryPaths[0] ? "BIOS" : "SystemInformation") + "): " + deviceName);
                break;
            }
        }

        if (string.IsNullOrEmpty(deviceName))
        {
            deviceName = Environment.MachineName;
            _logger.Info("DeviceName fallback to MachineName: " + deviceName);
            if (!_deviceNameFallbackReported)
            {
                _deviceNameFallbackReported = true;
                _logger.Info(new DeviceNameNullException("All registry paths empty, using MachineName: " + deviceName));
            }
        }

        return deviceName;
    }

    /// <summary>
    /// Reads the spec without the OS update check and without an antivirus list, so on non-client
    /// platforms Antivirus is empty here. The result array matches rules in length and index. Each
    /// entry fills only the fields whose criterion is non-null, and these are raw measurements
    /// rather than pass/fail, except Domain. Exceptions are logged and rethrown.
    /// </summary>
    public async Task<RuleResult[]> GetDevicePostureCheck(Rule[] rules, bool firstTime, string appVersion, string userSid)
    {
        try
        {
            var osSpec = await GetOperationSystemSpec(userSid, false) ; 
            var osVersion = _versionGetter.OsVersion(userSid);

            var ruleResult =  new RuleResult[rules.Length];

            for (int i = 0; i < rules.Length; i++)
            {
                // On the first run every rule is evaluated. Later runs evaluate only
                // RunPeriodically rules, and the other slots stay null in the returned array.
                if (firstTime || (!firstTime && rules[i].RunPeriodically))
                {
                    ruleResult[i] = new RuleResult();
                    ruleResult[i].Uuid = rules[i].Uuid;
                    // When Rules is null, the entry carries only the Uuid.
                    if (rules[i].Rules != null)
                    {
                        if (rules[i].Rules.OsVersion != null)
                        {
                            ruleResult[i].OsVersion = osVersion;
                        }

                        if (rules[i].Rules.AppVersion != null)
                        {
                            ruleResult[i].AppVersion = appVersion;
                        }

                        if (rules[i].Rules.Antivirus != null)
                        {
                            ruleResult[i].Antivirus = osSpec.Antivirus;
                        }

                        if (rules[i].Rules.SMBv1Disabled != null)
                        {
                            ruleResult[i].SMBv1Disabled = osSpec.SMB1Disabled;
                        }

                        if (rules[i].Rules.DiskEncryptionEnabled != null)
                        {

                            ruleResult[i].DiskEncryptionEnabled = osSpec.DiskEncryptionEnabled;
                        }
                        
                        if (rules[i].Rules.FirewallEnabled != null)
                        {
                            ruleResult[i].FirewallEnabled = osSpec.FirewallEnabled;
                        }
                        
                        if (rules[i].Rules.LockScreenEnabled != null)
                        {
                            // Uses the cached _lockScreen from the last UpdateLockScreenStatus;
                            // nothing here refreshes it.
                            ruleResult[i].LockScreenEnabled = _lockScreen;
                        }
                        
                        if (rules[i].Rules.Domain != null)
                        {
                            // Unlike the other fields, this holds a comparison result: an exact,
                            // case-sensitive match against the machine's DNS domain.
                            bool domainRes = CheckDomain(rules[i].Rules.Domain);
                            ruleResult[i].Domain = domainRes;
                        }
                        
                        if (rules[i].Rules.Registry != null && rules[i].Rules.Registry.Length > 0)
                        { 
                            var registryPost = new ResultRegistry[rules[i].Rules.Registry.Length];
                            for (int j = 0; j < rules[i].Rules.Registry.Length; j++)
                            { 
                                // Stores the value string, or null when the hive, key or value
                                // cannot be resolved. The entry is matched to its sub-rule by
                                // Uuid.
                                var value = CheckRegistry(rules[i].Rules.Registry[j].Path, rules[i].Rules.Registry[j].Key, userSid);
                                registryPost[j] = new ResultRegistry(value, rules[i].Rules.Registry[j].Uuid);
                            }

                            ruleResult[i].Registry = registryPost;
                        }
                        if (rules[i].Rules.FileLocation != null && rules[i].Rules.FileLocation.Length > 0)
                        {
                            var fileLocations =new CustomResult[rules[i].Rules.FileLocation.Length];
                            for (int j = 0; j < rules[i].Rules.FileLocation.Length ; j++)
                            {
                                var value = CheckFileLocation(rules[i].Rules.FileLocation[j].Path );
                                fileLocations[j] = new CustomResult(value, rules[i].Rules.FileLocation[j].Uuid);
                            }

                            ruleResult[i].FileLocation = fileLocations;
                        }
                        if (rules[i].Rules.RunningService != null && rules[i].Rules.RunningService.Length > 0)
                        {
                            var runningServices =new CustomResult[rules[i].Rules.RunningService.Length];
                            
                            for (int j = 0; j < rules[i].Rules.RunningService.Length ; j++)
                            { 
                                var value = CheckServiceRunning(rules[i].Rules.RunningService[j].Name );
                                runningServices[j] = new CustomResult(value, rules[i].Rules.RunningService[j].Uuid);
                            }

                            ruleResult[i].RunningService = runningServices;
                        }
                        
                        if (rules[i].Rules.RunningProcess != null && rules[i].Rules.RunningProcess.Length > 0)
                        {
                            var runningProcess =new CustomResult[rules[i].Rules.RunningProcess.Length];
                            for (int j = 0; j < rules[i].Rules.RunningProcess.Length ; j++)
                            {
                                var value = CheckProcessRunning(rules[i].Rules.RunningProcess[j].Name);
                                runningProcess[j] = new CustomResult(value, rules[i].Rules.RunningProcess[j].Uuid);
                            }

                            ruleResult[i].RunningProcess = runningProcess;
                        }
                    }
                }
            }

            return ruleResult;
        }
        catch (Exception e)
        {
            _logger.Info(e);
            throw;
        }
    } 

    /// <summary>
    /// File.Exists returns false for directories and for paths it cannot access, so only an
    /// existing, reachable file gives true.
    /// </summary>
    private bool CheckFileLocation(string filePath)
    {
        try
        {
            // Check if the file exists
            if (File.Exists(filePath))
            {
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.Error( ex);
            return false;
        }
    }
    
    /// <summary>
    /// GetProcessesByName expects the name without the ".exe" extension and looks only at the local
    /// machine. Any exception is logged and treated as not running.
    /// </summary>
    private bool CheckProcessRunning(string processName)
    {
        try
        {
            // Get all processes that match the given process name
            var processes = Process.GetProcessesByName(processName);

            // If any process is found, the process is running
            if (processes.Length > 0)
            {
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.Error( ex);
            return false;
        }
    }
    
    /// <summary>
    /// Only the Running status counts. StartPending, Paused and the other states return false.
    /// InvalidOperationException returns false without logging; other exceptions are logged.
    /// </summary>
    private bool CheckServiceRunning(string serviceName)
    {
        try
        {
            // Create a ServiceController object for the given service name
            using ServiceController service = new ServiceController(serviceName);

            // Check if the service status is running
            if (service.Status == ServiceControllerStatus.Running)
            {
                return true;
            }

            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error( ex);
            return false;
        }
    }

    /// <summary>
    /// The leading segment must match a full hive name exactly and case-sensitively; any other
    /// prefix returns null. HKEY_CURRENT_USER is read through HKEY_USERS under the given SID, so
    /// the target user's hive is used rather than the process's own. For example,
    /// "HKEY_CURRENT_USER\Software\A" with SID S opens "S\Software\A" under Users.
    /// </summary>
    private string? CheckRegistry(string path, string valueKey, string userSid)
    {

        try
        {
            var hive = Registry.LocalMachine;
            var stringArray = GetRegistryPathStart(path);
            
            if (stringArray[0] == "HKEY_CLASSES_ROOT")
            {
                hive = Registry.ClassesRoot;
            }
            else if (stringArray[0] == "HKEY_CURRENT_USER")
            {
                hive = Registry.Users;
                stringArray[1] = userSid + "\\" + stringArray[1];
            }
            else if (stringArray[0] == "HKEY_LOCAL_MACHINE")
            {
                hive = Registry.LocalMachine;
            }
            else if (stringArray[0] == "HKEY_USERS")
            {
                hive = Registry.Users;
            }
            else if (stringArray[0] == "HKEY_CURRENT_CONFIG")
            {
                hive = Registry.CurrentConfig;
            }
            else
            {
                return null;
            }

            // A path without a subkey after the hive gives an empty rest and returns null instead
            // of opening the hive root.
            if (stringArray[1].Length > 0)
            {
                // Open the registry key
                using (RegistryKey? key = hive.OpenSubKey(stringArray[1]))
                {
                    if (key != null)
                    {
                        // Read the value
                        return GetRegistryValueSafely(key, valueKey);
                    }

                    _logger.Debug("Registry path doesn't exist - " + stringArray[1]);
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.Info("Can't find registry");
            _logger.Info(ex);
            return null;
        }
    }

    /// <summary>
    /// Splits the path at the first backslash into the hive and the remainder.
    /// "HKEY_LOCAL_MACHINE\SOFTWARE\A" gives ["HKEY_LOCAL_MACHINE", "SOFTWARE\A"]. A path with no
    /// backslash gives [path, ""], and a leading backslash gives an empty hive that CheckRegistry
    /// rejects.
    /// </summary>
    private string[] GetRegistryPathStart(string path)
    {
        string hive = "";
        string rest = "";

        for (int i = 0; i < path.Length; i++)
        {
            if (path[i] != '\\')
            {
                hive += path[i];
            }
            else
            {
                rest = path.Substring(i +1);
                break;
            }
        }
        return new []{hive,rest};
    }
    
    private bool CheckDomain(string domain)
    {
        try
        { 
            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // An empty machine domain returns false even when the rule's domain is also empty.
            if (domainName.Length > 0 && domainName == domain)
            {
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            _logger.Info(ex);
            return false;
        }
    }
    
    /// <summary>
    /// A missing value gives null, and any read exception is logged and also gives null. Callers
    /// therefore cannot tell "absent" from "unreadable".
    /// </summary>
    private string? GetRegistryValueSafely(RegistryKey key, string valueName)
    {
        try
        {
            // Retrieve the value from the registry key
            return key.GetValue(valueName)?.ToString();
        }
        catch (Exception ex)
        {
            _logger.Info(ex);
            // Return null if an exception occurs
            return null;
        }
    }
    
    /// <summary>
    /// Matches BitLocker volumes to the drive by prefix, so a DriveLetter of "C:" matches the drive
    /// name "C:\". The first match's ProtectionStatus is cast straight to DiscEncryptionStatus.
    /// Volumes without a letter are skipped, and no match returns Unknown. A missing BitLocker WMI
    /// namespace throws here, and GetOperationSystemSpec catches it.
    /// </summary>
    private DiscEncryptionStatus GetDiscEncryptionStatus(DriveInfo drive)
    {
        if (drive == null)
        {
            throw new Exception("Drive can't be null!");
        }

        using (var volumesClass = new ManagementClass(new ManagementPath
               {
                   NamespacePath = @"\ROOT\CIMV2\Security\MicrosoftVolumeEncryption",
                   ClassName = "Win32_EncryptableVolume"
               }))
        {
            foreach (var volumeInstance in volumesClass.GetInstances())
            {
                var driveLetter = volumeInstance["DriveLetter"];
                if (driveLetter != null)
                {
                    var driveLetterStr = driveLetter.ToString();
                    if (drive.Name.StartsWith(driveLetterStr, StringComparison.OrdinalIgnoreCase))
                    {
                        return (DiscEncryptionStatus)(uint)volumeInstance["ProtectionStatus"];
                    }
                }
            }
        }

        return DiscEncryptionStatus.Unknown;
    }
    
    /// <summary>
    /// Returns the result of SystemUpdate.CheckForUpdatesAsync unchanged. An exception is logged
    /// and reported as false.
    /// </summary>
    private async Task<bool> GetOsOutdatedStatus()
    {
        try
        {
            var su = new SystemUpdate(_internetConnection, _logger);

            return await su.CheckForUpdatesAsync();
        }
        catch (Exception e)
        {
            _logger.Info(e);
        }

        return false;
    }
    
    /// <summary>
    /// Every measure starts from a default: not outdated, firewall off, encryption on, SMBv1
    /// disabled. A probe that fails keeps its default, except disk encryption, which turns false on
    /// error. osOutdated controls whether the update check runs at all.
    /// </summary>
    private async Task<OsSpecWin> GetOperationSystemSpec(string userSid, bool osOutdated = true, List<Antivirus>? avList = null)
    {
        var av = new List<AntivirusResult>();
        bool os_outdated = false;
        bool firewall_enabled = false;
        bool disk_encryption_enabled = true;
        bool smb1_disabled = true;

        _logger.Debug($"Get antivirus status (client: {IsClient(userSid)})");

        // Client platforms read SecurityCenter2 and keep productState as a raw string, or
        // "Unknown" when it is missing.
        if (IsClient(userSid))
        {
            try
            {
                var scope = @"root\SecurityCenter2";
                var query = "SELECT * FROM AntiVirusProduct";

                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject avObject in searcher.Get())
                    {
                        _logger.Debug(
                            "-- " + (avObject["displayName"]?.ToString() ?? "Unknown") + " state: " +
                            (avObject["productState"]?.ToString() ?? "Unknown"));
                        av.Add(new AntivirusResult(avObject["displayName"]?.ToString() ?? "Unknown",
                            avObject["productState"]?.ToString() ?? "Unknown"));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Info("Unable to get Antivirus");
                _logger.Error(ex);
            }
        } else if (avList != null)
        {
            // Non-client platforms detect antivirus by running process. The list is de-duplicated
            // by AntivirusName, so several processes of one product give a single entry, and its
            // status is null.
            var exist = new List<string>();
                
            foreach (var antivirus in avList)
            {  
                if (CheckProcessRunning(antivirus.ProcessName) && !exist.Contains(antivirus.AntivirusName))
                {
                    exist.Add(antivirus.AntivirusName);
                    av.Add(new AntivirusResult(antivirus.AntivirusName, null));
                }
            } 
        }

        // Checking Windows Firewall status using registry
        string[] profiles = { "DomainProfile", "StandardProfile", "PublicProfile" };
        _logger.Debug($"Get firewall status({profiles.Length}):"); 
        // The firewall counts as enabled if any of the three profiles has EnableFirewall "1". For
        // example, Domain 0, Standard 1, Public 0 gives true. A profile that throws is logged and
        // skipped.
        foreach (var profile in profiles)
        {
            try
            {
                string registryPath = $@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{profile}";

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (key != null)
                    {
                        var enableFirewallValue = GetRegistryValueSafely(key, "EnableFirewall");

                        // EnableFirewall = 1 means the firewall is ON
                        if (enableFirewallValue == "1")
                        {
                            firewall_enabled = true;
                            _logger.Debug($"-- Firewall {profile} is ON");
                        }
                        else
                        {
                            _logger.Debug($"-- Firewall {profile} is OFF");
                        } 
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Info($"Error checking {profile}: {ex.Message}");
            }
        }

        _logger.Debug($"Disc encryption status({DriveInfo.GetDrives().Length}):"); 
        try
        {
            var driveInfos = DriveInfo.GetDrives();
            foreach (var driveInfo in driveInfos)
            {
                var drive = new DriveInfo(driveInfo.Name);  
                
                var enStatus = GetDiscEncryptionStatus(drive);
                _logger.Debug($"-- {driveInfo.Name} Type: {driveInfo.DriveType.ToString()} EnStatus: {enStatus.ToString()} ResultForDPC: {enStatus != DiscEncryptionStatus.Unprotected || driveInfo.DriveType != DriveType.Fixed}");
                
                // Only fixed drives can clear the flag. A fixed D: that is Unprotected sets it to
                // false, while an Unprotected removable drive leaves it true.
                if (disk_encryption_enabled && enStatus == DiscEncryptionStatus.Unprotected
                                            && driveInfo.DriveType == DriveType.Fixed)
                {
                    disk_encryption_enabled = false;
                }
            }
        }
        catch (ManagementException)
        {
            // The BitLocker WMI provider is not available on every device
            disk_encryption_enabled = false;
            _logger.Info("BitLocker is unavailable on this device");
        }
        catch (Exception ex)
        {
            // Any failure during enumeration, including a missing BitLocker WMI provider, reports
            // encryption as disabled.
            disk_encryption_enabled = false;
            _logger.Info("Unable to get Disc Encryption");
            _logger.Error(ex);
        }

        if (osOutdated)
        {
            try
            {
                os_outdated = await GetOsOutdatedStatus();
            }
            catch (Exception ex)
            {
                _logger.Info("Unable to get OS Update");
                _logger.Error(ex);
            }
        }

        try { 
            // Negated because GetSmbV1Status returns true when SMBv1 is enabled.
            smb1_disabled = !GetSmbV1Status();
        }
        catch (Exception ex)
        {
            _logger.Info("Unable to get SMB1 status");
            _logger.Error(ex);
        }

        return new OsSpecWin(av, os_outdated ,  firewall_enabled, disk_encryption_enabled, smb1_disabled);
    }

    /// <summary>
    /// Checks each rule's process name and returns one result per rule, in input order and tagged
    /// with the rule's Uuid. An empty array gives an empty list.
    /// </summary>
    public List<CustomResult> GetTorrents(RunningProcess[] rules)
    {
        var results = new List<CustomResult>();
        
        foreach (var rule in rules)
        {
            bool val = CheckProcessRunning(rule.Name);
            results.Add(new CustomResult(val, rule.Uuid));
        }
        
        return results;
    }
} 
/// <summary>
/// Status is the WMI productState as a string on client platforms, "Unknown" when that value is
/// missing, and null for entries found by process detection.
/// </summary>
public class AntivirusResult
{
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("status")]
    public string Status { get; set; }

    public AntivirusResult(string avName, string avStatus)
    {
        Name = avName;
        Status = avStatus;
    }
}
