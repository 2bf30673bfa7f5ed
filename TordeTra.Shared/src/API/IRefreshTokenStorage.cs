/*
 * Contract for saving and reading refresh tokens keyed by a user SID, together with team name and
 * user UUID.
 */
namespace TordeTra.Shared.API
{
    public interface IRefreshTokenStorage
    {
        RefreshTokenStorage GetRefreshToken(string userSid);
        string GetUserSid();
        void SetRefreshToken(string userSid, string token, string teamName, string userUUID);
    }
    
}
