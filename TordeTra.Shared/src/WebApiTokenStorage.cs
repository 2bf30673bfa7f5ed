using TordeTra.Shared.API.Models;

namespace TordeTra.Shared;

/// <summary>
/// Holds the current access token in memory; nothing is written to disk.
/// </summary>
public class WebApiTokenStorage
{
    public AccessToken? AccessToken { get; private set; }

    public void SetAccessToken(AccessToken accessToken)
    {
        AccessToken = accessToken;
    }

    public void LogOut()
    {
        AccessToken = null;
    }
}
