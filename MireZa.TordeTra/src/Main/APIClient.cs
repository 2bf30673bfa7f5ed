using System.Text.Json;
using TordeTra.Shared;
using TordeTra.Shared.API;
using TordeTra.Shared.API.Models;
using RestSharp;

namespace MireZa.TordeTra.Main;

/// <summary>
/// MireZa's client for the provider's web API, over APIBase. Requests carry the access token by
/// default; a missing or expired access token is renewed once from the refresh token stored for
/// the user's SID, and the request is then sent again.
/// </summary>
public class APIClient
{
    private readonly APIBase _apiBase;
    private readonly Logger _logger;
    private readonly WebApiTokenStorage _webApiTokenStorage;
    private readonly IRefreshTokenStorage _refreshTokenStorage;
    private readonly SemaphoreSlim _renewGate = new(1, 1);

    public APIClient(APIBase apiBase, Logger logger, WebApiTokenStorage webApiTokenStorage,
        IRefreshTokenStorage refreshTokenStorage)
    {
        _apiBase = apiBase;
        _logger = logger;
        _webApiTokenStorage = webApiTokenStorage;
        _refreshTokenStorage = refreshTokenStorage;
    }

    public string? GetAppVersion(string source)
    {
        return _apiBase.GetAppVersion(source);
    }

    public void SetAppVersion(string appVersion)
    {
        _apiBase.SetAppVersion(appVersion);
    }

    public void SetHeaderInformations(string deviceUUID)
    {
        _apiBase.SetHeaderInformations(deviceUUID);
    }

    /// <summary>
    /// forceEndpoint marks the team's OAuth endpoints (token, revoke): their errors are not mapped
    /// like other calls, and an "unauthorized" answer becomes RefreshTokenExpiredException.
    /// When the access token cannot be renewed, RefreshTokenExpiredException is thrown.
    /// </summary>
    public async Task<RestResponse> FetchDataFromAPI(string path, Method method = Method.Get,
        List<KeyValuePair<string, object>>? parameters = null, bool withAccessToken = true,
        bool forceEndpoint = false)
    {
        try
        {
            return await _apiBase.FetchDataFromAPI(path, method, parameters, withAccessToken, forceEndpoint);
        }
        catch (Exception e) when (withAccessToken && e is AccessTokenExpiredException or AccessTokenNotFoundException)
        {
            _logger.Info("Access token " + (e is AccessTokenExpiredException ? "expired" : "missing") + " - renewing");
            await RenewAccessToken(_webApiTokenStorage.AccessToken);
            return await _apiBase.FetchDataFromAPI(path, method, parameters, withAccessToken, forceEndpoint);
        }
    }

    /// <summary>
    /// Renews once for all callers that saw the same stale token.
    /// </summary>
    private async Task RenewAccessToken(AccessToken? staleToken)
    {
        await _renewGate.WaitAsync();
        try
        {
            if (_webApiTokenStorage.AccessToken != staleToken && _webApiTokenStorage.AccessToken?.IsExpired() == false)
                return;

            IssueResult result;
            try
            {
                result = await IssueToken();
            }
            catch (NoSuchTokenException)
            {
                throw new RefreshTokenExpiredException("NoSuchTokenException");
            }

            var tokens = result.TokenResponse;
            _webApiTokenStorage.SetAccessToken(new AccessToken(tokens.AccessToken, tokens.ExpiresIn));
            _refreshTokenStorage.SetRefreshToken(_refreshTokenStorage.GetUserSid(), tokens.RefreshToken,
                result.TeamName, tokens.UserUUID);
        }
        finally
        {
            _renewGate.Release();
        }
    }

    /// <summary>
    /// New tokens from the refresh token stored for the current user's SID. Throws
    /// NoSuchTokenException when no user or token is stored, RefreshTokenExpiredException when the
    /// API refuses the refresh token. Storing the result is left to the caller.
    /// </summary>
    public async Task<IssueResult> IssueToken()
    {
        var userSid = _refreshTokenStorage.GetUserSid() ?? throw new NoSuchTokenException("NoSuchTokenException");
        var stored = _refreshTokenStorage.GetRefreshToken(userSid);
        if (stored == null || string.IsNullOrEmpty(stored.Token))
            throw new NoSuchTokenException("NoSuchTokenException");

        var parameters = new List<KeyValuePair<string, object>>
        {
            new("grant_type", "refresh_token"),
            new("refresh_token", stored.Token)
        };
        var response = await FetchDataFromAPI($"/teams/{stored.TeamName}/oauth/token", Method.Post, parameters,
            withAccessToken: false, forceEndpoint: true);
        if (response.Content == null)
            throw new ResponseContentNullException("ResponseNullException");

        var tokenResponse = JsonSerializer.Deserialize<TokenResponse>(response.Content) ??
                            throw new ContentConvertNullException("ContentConvertNullException");
        return new IssueResult(tokenResponse, stored.TeamName);
    }
}
