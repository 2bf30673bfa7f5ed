/*
 * Stored refresh-token record returned by IRefreshTokenStorage, holding the user SID, token, team
 * name and user UUID, plus an exception type named for a missing token.
 */
namespace TordeTra.Shared.API;

public class RefreshTokenStorage
{
    public string UserSid { get; set; }
    public string Token { get; set; }
    public string TeamName { get; set; }
    public string UserUUID { get; set; }
    public RefreshTokenStorage(string userSid, string token, string teamName, string userUUID)
    {
        UserSid = userSid;
        Token = token;
        TeamName = teamName;
        UserUUID = userUUID;
    }
}
public class NoSuchTokenException : Exception
    {
        public NoSuchTokenException(string message)
            : base(message)
        {

        }
    }
