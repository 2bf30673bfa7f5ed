using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace TordeTraApi;

/// <summary>The stand-in's state: the seed data and the tokens it has issued, in memory.</summary>
public class ApiState(JsonObject seed)
{
    public JsonObject Seed { get; } = seed;
    public TokenStore Tokens { get; } = new();

    public JsonObject? FindUser(string team, string username) =>
        Seed["teams"]?.AsArray().FirstOrDefault(t => (string?)t!["name"] == team)?["users"]?.AsArray()
            .FirstOrDefault(u => (string?)u!["username"] == username)?.AsObject();
}

public record Grant(string Team, string UserUuid, DateTime ExpiresAt);

public class TokenStore
{
    public readonly ConcurrentDictionary<string, Grant> Access = new();
    public readonly ConcurrentDictionary<string, Grant> Refresh = new();

    public object Issue(string team, string userUuid, int expiresIn = 3600)
    {
        var access = NewToken();
        var refresh = NewToken();
        Access[access] = new Grant(team, userUuid, DateTime.UtcNow.AddSeconds(expiresIn));
        Refresh[refresh] = new Grant(team, userUuid, DateTime.UtcNow.AddDays(30));
        return new { access_token = access, refresh_token = refresh, token_type = "Bearer", expires_in = expiresIn.ToString(), user_uuid = userUuid };
    }

    /// <summary>The grant of the request's "Authorization: Bearer token" header, if issued and unexpired.</summary>
    public Grant? Check(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header[7..] : "";
        return Access.TryGetValue(token, out var grant) && grant.ExpiresAt > DateTime.UtcNow ? grant : null;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
