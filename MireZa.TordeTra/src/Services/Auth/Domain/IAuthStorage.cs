/*
 * Declares the per-user refresh-token and login operations the auth code needs from storage, keyed
 * by user SID.
 */
using TordeTra.Shared.API;

namespace MireZa.TordeTra.Services.Auth.Domain;

public interface IAuthStorage
{
    void SetRefreshToken(string userSid, string token, string teamName, string userUUID);
    RefreshTokenStorage GetRefreshToken(string userSid);
    string GetUserUUID(string userSid);
    string GetUserName();
    void ClearLoginData(string userSid);
    string GetUserSid();
}
