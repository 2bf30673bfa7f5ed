/*
 * Asks the team's OAuth revoke endpoint to invalidate a refresh token, and reports success as a
 * bool.
 */
using System.Text.Json;
using TordeTra.Shared;

using MireZa.TordeTra.Main;
using RestSharp;

namespace MireZa.TordeTra.Services.Auth.Boundary;

public class WebApiAuthClient
{
    private readonly Logger _logger;
    private readonly APIClient _apiClient;

    public WebApiAuthClient(Logger logger, APIClient apiClient)
    {
        _logger = logger;
        _apiClient = apiClient;
    }

    public async Task<bool> RevokeToken(string refreshToken, string teamName)
    {
        try
        {
            var revokeTokenPayload = new List<KeyValuePair<string, object>>
            {
                new("token", refreshToken) 
            };

            // The token goes in the body without an access token. For team "acme" the path is
            // /teams/acme/oauth/revoke. True means only that the call returned without throwing,
            // because the response is not read.
            var responseContent = await _apiClient.FetchDataFromAPI($"/teams/{teamName}/oauth/revoke", Method.Post, revokeTokenPayload, withAccessToken: false, forceEndpoint: true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
