/*
 * Declares device posture operations: full and light posture snapshots, rule checks, process
 * matching, lock-screen updates, and device and OS lookups. GetPosture, GetPostureLight and
 * GetDevicePostureCheck take the app version and user SID, and only GetPosture and
 * GetDevicePostureCheck are asynchronous.
 */
using MireZa.TordeTra.Services.Client.Domain.Models;

namespace MireZa.TordeTra.Services.Client.Domain;

public interface IDevicePosture
{
    string GetOS();

    Task<DevicePosture> GetPosture(string deviceID, string appVersion, string deviceAccountUsername, string userSid,
        List<Antivirus>? avList = null);

    DevicePostureLight GetPostureLight(string deviceID, string appVersion, string userSid);

    Task<RuleResult[]> GetDevicePostureCheck(Rule[] rules, bool firstTime, string appVersion, string userSid);

    List<CustomResult> GetTorrents(RunningProcess[] rules);

    bool IsClient(string userSid);

    string GetDeviceUUID();

    void UpdateLockScreenStatus(string deviceAccountUsername, string userSid);

    void UpdateThresholdLockScreen(int lockScreenTimeout);
}
