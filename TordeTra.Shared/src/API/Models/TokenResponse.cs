/*
 * Token endpoint response model that maps snake_case JSON fields, plus IssueResult, which pairs
 * such a response with a team name.
 */
using System.Text.Json.Serialization;

namespace TordeTra.Shared.API.Models;

public class TokenResponse
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; }

    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; }

    [JsonPropertyName("token_type")] public string TokenType { get; set; }

    /// <summary>
    /// Kept as a string, matching the AccessToken constructor, which parses it as seconds.
    /// </summary>
    [JsonPropertyName("expires_in")] public string ExpiresIn { get; set; }

    [JsonPropertyName("user_uuid")] public string UserUUID { get; set; }

    /// <summary>
    /// System.Text.Json uses this parameterless constructor and then sets the properties.
    /// </summary>
    public TokenResponse()
    {
    }

    public TokenResponse(string accessToken, string refreshToken, string tokenType, string expiresIn, string userUUID)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        TokenType = tokenType;
        ExpiresIn = expiresIn;
        UserUUID = userUUID;
    }
}

/// <summary>
/// Bundles the token response with the team name, so both travel as one result.
/// </summary>
public class IssueResult
{
    public TokenResponse TokenResponse { get; set; }
    public string TeamName { get; set; }

    public IssueResult(TokenResponse tokenResponse, string teamName)
    {
        TokenResponse = tokenResponse;
        TeamName = teamName;
    }
}
