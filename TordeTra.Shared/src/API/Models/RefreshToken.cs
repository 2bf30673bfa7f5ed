/*
 * Wraps a single refresh token string.
 */
namespace TordeTra.Shared.API.Models;

public class RefreshToken
{
    public string Token;
    public RefreshToken(string token)
    {
        Token = token;
    }
}
