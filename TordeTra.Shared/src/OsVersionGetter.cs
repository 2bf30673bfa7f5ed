/*
 * Reads Windows version facts from the registry into a VersionWin, opening the 64-bit view so a
 * 32-bit process sees the same keys. Every value goes through GetRegistryValueSafely, so one
 * unreadable value leaves the others filled. The ESU check reads the given user's hive under
 * HKEY_USERS.
 */
using Microsoft.Win32;
using TordeTra.Shared.Models;

namespace TordeTra.Shared;

public class OsVersionGetter
{
    private readonly Logger _logger;
    public OsVersionGetter(Logger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Reads edition, installation type and build from HKLM; the ESU state only when a user SID is
    /// given. Values that cannot be read stay empty.
    /// </summary>
    public VersionWin OsVersion(string? userSid = null)
    {
        var version = new VersionWin();
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key != null)
            {
                version.Edition = GetRegistryValueSafely(key, "EditionID");
                // Platform falls back to an empty string, while Edition and BuildNumber may stay
                // null.
                version.Platform = GetRegistryValueSafely(key, "InstallationType") ?? "";
                version.BuildNumber = GetRegistryValueSafely(key, "CurrentBuildNumber");
            }
            if (userSid != null)
                version.EsuEnabled = CheckESURegistry(userSid);
        }
        catch (Exception exception)
        {
            _logger.Info(exception);
        }
        return version;
    }

    private string? GetRegistryValueSafely(RegistryKey key, string valueName)
    {
        try
        {
            // ToString turns any stored type into text, e.g. a DWORD 3 becomes "3"; a missing
            // value gives null.
            return key.GetValue(valueName)?.ToString();
        }
        catch (Exception exception)
        {
            _logger.Info(exception);
            return null;
        }
    }

    private bool CheckESURegistry(string userSid)
    {
        try
        {
            using (RegistryKey? baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                // Compose the full registry path
                string subKeyPath = $@"{userSid}\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows\ConsumerESU";

                // HKEY_USERS holds only loaded profiles, so for a user whose hive is not loaded
                // OpenSubKey returns null and the result is false.
                using (RegistryKey? esuKey = baseKey.OpenSubKey(subKeyPath))
                {
                    if (esuKey != null)
                    {
                        string? esuEligibility = GetRegistryValueSafely(esuKey, "ESUEligibility");
                        string? esuEligibilityResult = GetRegistryValueSafely(esuKey, "ESUEligibilityResult");

                        // Both values must be present with exactly these texts. A missing key or
                        // value, any other combination, or an exception gives false.
                        return esuEligibility == "3" && esuEligibilityResult == "1";
                    }
                }
            }
        }
        catch (Exception exception)
        {
            _logger.Info(exception);
        }

        return false;
    }
}
