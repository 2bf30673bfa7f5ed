/*
 * Combines the stores used for login state. The access token lives in WebApiTokenStorage, the
 * refresh token and user UUID live in AuthRepository under the SID it reports, and revocation goes
 * through WebApiAuthClient. Each per-user method first looks up the SID, and when there is none it
 * does nothing or returns null or false.
 */
using TordeTra.Shared;
using TordeTra.Shared.API;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Services.Auth.Boundary;

namespace MireZa.TordeTra.Services.Auth.Service;

public class AuthService
{
    private readonly Logger _logger;
    private readonly WebApiTokenStorage _webApiTokenStorage;
    private readonly WebApiAuthClient _webApiAuthClient;
    private readonly AuthRepository _authRepository;

    public AuthService(Logger logger, WebApiTokenStorage webApiTokenStorage, WebApiAuthClient webApiAuthClient, AuthRepository authRepository)
    {
        _logger = logger;
        _webApiAuthClient = webApiAuthClient;
        _webApiTokenStorage = webApiTokenStorage;
        _authRepository = authRepository;
    }

    public void SetRefreshToken(string userSid, string refreshToken, string teamName, string userUUID)
    {
        _authRepository.SetRefreshToken(userSid, refreshToken, teamName, userUUID);
    }

    public void SetAccessToken(AccessToken accessToken)
    {
        _webApiTokenStorage.SetAccessToken(accessToken);
    }

    public AccessToken GetAccessToken()
    {
        return _webApiTokenStorage.AccessToken;
    }

    public string? GetUserUUID()
    {
        var userSid = _authRepository.GetUserSid();
        // When a SID exists but holds no entry, the NoSuchTokenException from the repository is
        // not caught here and reaches the caller.
        return userSid == null ? null : _authRepository.GetUserUUID(userSid);
    }

    public async Task<bool> RevokeToken()
    {
        var userSid = _authRepository.GetUserSid();
        if (userSid != null)
        {
            // A missing token throws NoSuchTokenException out of this method. False comes back
            // only when there is no SID or the request fails.
            var refreshTokenStorage = _authRepository.GetRefreshToken(userSid);
            return await _webApiAuthClient.RevokeToken(refreshTokenStorage.Token, refreshTokenStorage.TeamName);
        }

        return false;
    }

    public string? GetCurrentRefreshToken()
    {
        var userSid = _authRepository.GetUserSid();
        if (userSid == null)
        {
            return null;
        }
            
        try
        {
            // Unlike GetUserUUID, a missing token is turned into null here.
            return _authRepository.GetRefreshToken(userSid).Token;
        }
        catch (NoSuchTokenException)
        {
            return null;
        }
    }

    public void ClearLoginData() 
    {
        var userSid = _authRepository.GetUserSid();
        if (userSid != null)
        {
            _authRepository.ClearLoginData(userSid);
        }
    }
}
