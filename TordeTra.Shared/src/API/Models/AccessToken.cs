/*
 * Holds an access token and fixes its expiry time from the expires-in seconds at construction.
 * APIBase checks IsExpired before authenticated calls.
 */
namespace TordeTra.Shared.API.Models;

public class AccessToken
{
    public string Token;
    public string TokenType;
    public string ExpiresIn;
    private DateTime _expire;

    public AccessToken(string token)
        : this(token, "Bearer", "3600")
    {
    }

    public AccessToken(string token, string expiresIn)
        : this(token, "Bearer", expiresIn)
    {
    }

    public AccessToken(string token, string tokenType, string expiresIn)
    {
        Token = token;
        TokenType = tokenType;
        ExpiresIn = expiresIn;
        // int.Parse throws on a non-numeric expires-in value.
        int expiresInSec = int.Parse(expiresIn);
        _expire = DateTime.UtcNow.AddSeconds(expiresInSec);
    }

    public bool IsExpired()
    {
        // Reports expiry one minute early: with 3600 seconds, it returns true after 59 minutes.
        return DateTime.UtcNow.AddMinutes(+1) > _expire;
    }
}
