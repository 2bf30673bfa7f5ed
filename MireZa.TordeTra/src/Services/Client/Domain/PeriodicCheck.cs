/*
 * Wraps an IDevicePosture together with the identity values each posture call needs, so callers
 * set them once and then run checks without repeating them. SetAppVersion, SetValues and
 * SetDeviceUUID fill those fields, which start as empty strings, so any call made before them
 * passes empty values on. GetPostureToCheck turns a DeviceRequirements into a PostureToCheckResult
 * by running only the kinds of check it lists. CompareLists reports whether two RuleResult arrays
 * hold the same outcomes, position by position.
 */
using TordeTra.Shared;
using MireZa.TordeTra.Services.Client.Boundary;
using MireZa.TordeTra.Services.Client.Domain.Models;
using MireZa.TordeTra.Services.Client.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MireZa.TordeTra.Services.Client.Domain
{
    public class PeriodicCheck
    {
        public PeriodicCheck(IDevicePosture devicePosture, Logger logger) 
        {
            _logger = logger;
            _devicePosture = devicePosture;
        }

        private readonly IDevicePosture _devicePosture;
        private readonly Logger _logger;
        /// <summary>
        /// Empty until SetDeviceUUID runs; GetUUID does not read this field.
        /// </summary>
        private string _deviceID = "";
        private string _appVersion = "";
        private string _deviceAccountUsername = "";
        /// <summary>
        /// Set together with the username by SetValues; IsClient, UpdateLockScreenStatus and every
        /// posture call pass it along.
        /// </summary>
        private string _userSid = "";

        public void SetAppVersion(string appVersion)
        {
            _appVersion = appVersion;
        }

        /// <summary>
        /// UpdateLockScreenStatus takes its username as an argument instead of reading the
        /// _deviceAccountUsername stored here.
        /// </summary>
        public void SetValues(string deviceAccountUsername, string userSid) 
        {
            _deviceAccountUsername = deviceAccountUsername;
            _userSid = userSid;
        }

        public void SetDeviceUUID(string deviceID)
        {
            _deviceID = deviceID;
        }

        /// <summary>
        /// Asks IDevicePosture on each call instead of returning _deviceID, so the result can
        /// differ from _deviceID, which changes only through SetDeviceUUID.
        /// </summary>
        public string GetUUID()
        {
            return _devicePosture.GetDeviceUUID();
        }

        public void UpdateLockScreenStatus(string deviceAccountUsername)
        {
            _devicePosture.UpdateLockScreenStatus(deviceAccountUsername, _userSid);
        }

        public string GetOS()
        {
            return _devicePosture.GetOS();
        }

        public bool IsClient()
        {
            return _devicePosture.IsClient(_userSid);
        }

        public void UpdateThresholdLockScreen(int thresholdLockScreenTimeout) 
        {
            _devicePosture.UpdateThresholdLockScreen(thresholdLockScreenTimeout);
        }

        /// <summary>
        /// avList is passed through unchanged and defaults to null when the caller has no antivirus
        /// list.
        /// </summary>
        public async Task<DevicePosture> GetPosture(List<Antivirus>? avList = null) 
        {
            return await _devicePosture.GetPosture(_deviceID, _appVersion, _deviceAccountUsername, _userSid, avList);
        }

        /// <summary>
        /// Lighter variant that passes only the device ID, app version and SID, leaving out the
        /// username and the antivirus list.
        /// </summary>
        public DevicePostureLight GetPostureLight() 
        {
            return _devicePosture.GetPostureLight(_deviceID, _appVersion, _userSid);
        }

        /// <summary>
        /// A null field in the result means that kind of check was not asked for. For example,
        /// requirements with two rules and no torrents call GetDevicePostureCheck once, never call
        /// GetTorrents, and return a null torrent result.
        /// </summary>
        public async Task<PostureToCheckResult> GetPostureToCheck(DeviceRequirements requirements, bool firstTime)
        {
            RuleResult[] devicePostureCheckResult = null;
            List<CustomResult> torrentsCheckResult = null;

            // Both arrays must be non-null; an empty array means that kind of check is skipped.
            if (requirements.DevicePostureCheck.Length > 0) 
            {
                // firstTime goes to IDevicePosture unchanged, and this class adds no first-run
                // logic of its own.
                devicePostureCheckResult = await _devicePosture.GetDevicePostureCheck(requirements.DevicePostureCheck, firstTime, _appVersion, _userSid);
            }

            if (requirements.Torrents.Length > 0)
            {
                torrentsCheckResult = _devicePosture.GetTorrents(requirements.Torrents);
            }

            // GeoRestrictions is copied from the requirements as is; no geo check runs here.
            return new PostureToCheckResult(requirements.GeoRestrictions, devicePostureCheckResult, torrentsCheckResult);
        }

        /// <summary>
        /// Returns true only when both arrays are non-null, equally long, and each pair at the same
        /// index matches on every compared field. Order matters, so the same results in another
        /// order count as different. The RuleResult Uuid itself is not compared, and any exception
        /// counts as a difference.
        /// </summary>
        public bool CompareLists(RuleResult[] list1, RuleResult[] list2)
        {
            try
            {
                // Two null arrays compare as unequal here, unlike the helpers below, which treat
                // two nulls as equal.
                if (list1 == null || list2 == null) 
                {
                    return false;
                }

                if (list1.Length != list2.Length)
                {
                    return false;
                }

                for (int i = 0; i < list1.Length; i++)
                {
                    // These checks use ==, which compares string content, and for bool? null
                    // against false counts as a difference.
                    if (list1[i].AppVersion != list2[i].AppVersion)
                    {
                        return false;
                    }

                    if (list1[i].DiskEncryptionEnabled != list2[i].DiskEncryptionEnabled)
                    {
                        return false;
                    }

                    if (list1[i].FirewallEnabled != list2[i].FirewallEnabled)
                    {
                        return false;
                    }

                    if (list1[i].LockScreenEnabled != list2[i].LockScreenEnabled)
                    {
                        return false;
                    }

                    if (list1[i].Domain != list2[i].Domain)
                    {
                        return false;
                    }

                    // When both lists are present, they need the same count and matching Name and
                    // Status at each index; exactly one null is a difference, and both null count
                    // as equal.
                    if (list1[i].Antivirus != null && list2[i].Antivirus != null)
                    {
                        if (list1[i].Antivirus.Count != list2[i].Antivirus.Count)
                        {
                            return false;
                        }
                        for (int j = 0; j < list1[i].Antivirus.Count; j++)
                        {
                            if (list1[i].Antivirus[j].Name != list2[i].Antivirus[j].Name || list1[i].Antivirus[j].Status != list2[i].Antivirus[j].Status)
                            {
                                return false;
                            }
                        }
                    }
                    else if (list1[i].Antivirus != null || list2[i].Antivirus != null)
                    {
                        return false;
                    }

                    if (list1[i].SMBv1Disabled != list2[i].SMBv1Disabled)
                    {
                        return false;
                    }

                    // Only Edition, Platform and BuildNumber decide whether the two versions
                    // match.
                    if (list1[i].OsVersion != null && list2[i].OsVersion != null)
                    {
                        if (list1[i].OsVersion.Edition != list2[i].OsVersion.Edition || list1[i].OsVersion.Platform != list2[i].OsVersion.Platform || list1[i].OsVersion.BuildNumber != list2[i].OsVersion.BuildNumber)
                        {
                            return false;
                        }
                    }
                    else if (list1[i].OsVersion != null || list2[i].OsVersion != null)
                    {
                        return false;
                    }

                    // Registry and the three CustomResult arrays use helpers that treat two nulls
                    // as equal and exactly one null as a difference.
                    if(!CompareResultRegistryArray(list1[i].Registry, list2[i].Registry)) 
                    {
                        return false;
                    }

                    if (!CompareCustomResultArray(list1[i].FileLocation, list2[i].FileLocation))
                    {
                        return false;
                    }

                    if (!CompareCustomResultArray(list1[i].RunningService, list2[i].RunningService))
                    {
                        return false;
                    }

                    if (!CompareCustomResultArray(list1[i].RunningProcess, list2[i].RunningProcess))
                    {
                        return false;
                    }

                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures, such as a null element inside an array, are logged at Info and
                // reported as not equal, so the caller sees a change rather than an error.
                _logger.Info(ex);
                return false;
            }
        }

        /// <summary>
        /// Example: [{u1,true},{u2,false}] against [{u1,true},{u2,true}] fails at index 1 on
        /// Result. Against [{u2,false},{u1,true}] it fails at index 0 on Uuid, because order is not
        /// normalised.
        /// </summary>
        private bool CompareCustomResultArray(CustomResult[] list1, CustomResult[] list2)
        {
            if (list1 != null && list2 != null)
            {
                if (list1.Length != list2.Length)
                {
                    return false;
                }

                for (int i = 0; i < list1.Length; i++)
                {
                    if (list1[i].Uuid != list2[i].Uuid || list1[i].Result != list2[i].Result)
                    {
                        return false;
                    }
                }
                return true;
            }
            else if (list1 == null && list2 == null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows the same rules as CompareCustomResultArray but matches Value strings; a null
        /// Value on both sides counts as equal, because string == treats two nulls as equal.
        /// </summary>
        private bool CompareResultRegistryArray(ResultRegistry[] list1, ResultRegistry[] list2)
        {
            if (list1 != null && list2 != null)
            {
                if (list1.Length != list2.Length)
                {
                    return false;
                }

                for (int i = 0; i < list1.Length; i++)
                {
                    if (list1[i].Uuid != list2[i].Uuid || list1[i].Value != list2[i].Value)
                    {
                        return false;
                    }
                }
                return true;
            }
            else if (list1 == null && list2 == null)
            {
                return true;
            }
            return false;
        }


    }
}
