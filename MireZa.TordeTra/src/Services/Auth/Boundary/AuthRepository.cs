/*
 * Adapts IAuthStorage to IRefreshTokenStorage, keyed by the user's SID. The two per-user lookups
 * turn any storage exception into NoSuchTokenException, and AuthService reads that as "no stored
 * login".
 */
using TordeTra.Shared;
using TordeTra.Shared.API;

using MireZa.TordeTra.Services.Auth.Domain;

namespace MireZa.TordeTra.Services.Auth.Boundary;

public class AuthRepository : IRefreshTokenStorage
{
    private readonly IAuthStorage _storage;
    private readonly Logger _logger;

    public AuthRepository(IAuthStorage storage, Logger logger)
    {
        _storage = storage;
        _logger = logger;
    }

    public void SetRefreshToken(string userSid, string token, string teamName, string userUUID)
    {
        _storage.SetRefreshToken(userSid, token, teamName, userUUID);
    }

    /// <summary>
    /// Every exception, whatever its cause, is replaced by NoSuchTokenException, and the original
    /// is discarded.
    /// </summary>
    public RefreshTokenStorage GetRefreshToken(string userSid)
    {
        try
        {
            return _storage.GetRefreshToken(userSid);
        }
        catch
        {
            throw new NoSuchTokenException("NoSuchTokenException");
        }
    }

    public string GetUserUUID(string userSid)
    {
        try
        {
            return _storage.GetUserUUID(userSid);
        }
        catch
        {
            throw new NoSuchTokenException("NoSuchTokenException");
        }
    }

    /// <summary>
    /// GetUserName and GetUserSid pass storage exceptions through unwrapped.
    /// </summary>
    public string GetUserName()
    {
        return _storage.GetUserName();
    }

    public void ClearLoginData(string userSid) 
    {   
        _storage.ClearLoginData(userSid);
    }

    public string? GetUserSid()
    {
        return _storage.GetUserSid();
    }
}
