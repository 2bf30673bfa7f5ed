/*
 * Declares the client-side storage operations: client and device identifiers, team and user names,
 * app version, the SID-problem flag, and saving, reading and clearing a pre-update state.
 */
namespace MireZa.TordeTra.Services.Client.Domain;

public interface IClientStorage
{
    string GetClientID();
    string GetTeamName();
    void SetTeamName(string teamName);
    string GetUserName();
    void SetUserName(string userName);
    string GetAppVersion();
    void SetAppVersion(string appVersion);
    string GetDeviceUUID();
    void SetDeviceUUID(string deviceUUID);
    string GetUserSid();
    void SetAuthorizationDetails(string clientID, string userSid);
    bool GetSIDProblem();
    void SetSIDProblem(bool value);

    void SetPreUpdateState(PreUpdateState state);
    PreUpdateState? GetPreUpdateState();
    void ClearPreUpdateState();
}
