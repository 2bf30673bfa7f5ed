using System.Text.Json;
using TordeTra.Shared;
using TordeTra.Shared.API.Models;

namespace MitaZo.TordeTra.Auth.Service;

/// <summary>
/// Service for authentication and token management
/// Uses WebApiTokenStorage for secure token storage
/// </summary>
public class AuthService
{
    private readonly Logger _logger;
    private readonly WebApiTokenStorage _webApiTokenStorage;

    public AuthService(Logger logger, WebApiTokenStorage webApiTokenStorage)
    {
        _logger = logger;
        _webApiTokenStorage = webApiTokenStorage;
    }

    /// <summary>
    /// Get stored access token (if any)
    /// </summary>
    public string? GetAccessToken()
    {
        // Returns null when no token is stored.
        return _webApiTokenStorage.AccessToken?.Token;
    }

    /// <summary>
    /// Log out user and clear stored token
    /// </summary>
    public void LogOut()
    {
        // Clearing is left entirely to WebApiTokenStorage; nothing is kept in memory here.
        _webApiTokenStorage.LogOut();
    }

    /// <summary>
    /// Log in user with access token
    /// </summary>
    public void LogIn(AccessToken accessToken)
    {
        // Replaces whatever token is stored; nothing here checks the token's validity or expiry.
        _webApiTokenStorage.SetAccessToken(accessToken);
    }
}
