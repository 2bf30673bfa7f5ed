// Stand-in for the provider's web API (see Program.cs): the endpoints MireZa's login, identity and
// push jobs call, and the push-notification websocket with an admin call that sends pushes.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TordeTraApi;

public static class UserEndpoints
{
    /// <summary>Open push websockets, with the grant each was opened with.</summary>
    private static readonly ConcurrentDictionary<WebSocket, Grant> PushClients = new();
    /// <summary>Device login tokens issued, by device id.</summary>
    private static readonly ConcurrentDictionary<string, string> DeviceTokens = new();

    public static void Map(WebApplication app, ApiState api)
    {
        // Token renewal: a refresh token issued for this team buys a new pair; the old one is spent.
        app.MapPost("/teams/{team}/oauth/token", (string team, HttpRequest request) =>
        {
            var form = request.Form;
            var refresh = (string?)form["refresh_token"] ?? "";
            if (form["grant_type"] != "refresh_token" || !api.Tokens.Refresh.TryRemove(refresh, out var grant) ||
                grant.Team != team || grant.ExpiresAt < DateTime.UtcNow)
                return Results.Json(new { error = "unauthorized", error_description = "invalid refresh token" }, statusCode: 401);
            var user = FindUserByUuid(api, grant.UserUuid);
            return Results.Json(api.Tokens.Issue(team, grant.UserUuid, (int?)user?["access_token_lifetime"] ?? 3600));
        });

        app.MapPost("/teams/{team}/oauth/revoke", (string team, HttpRequest request) =>
        {
            var token = (string?)request.Form["token"] ?? "";
            if (api.Tokens.Refresh.TryGetValue(token, out var grant) && grant.Team == team)
                api.Tokens.Refresh.TryRemove(token, out _);
            return Results.Json(new { });
        });

        app.MapGet("/user", (HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Unauthorized();
            var user = FindUserByUuid(api, grant.UserUuid)!;
            return Results.Json(new { uuid = grant.UserUuid, username = (string?)user["username"], debug_mode = (bool?)user["debug_mode"] ?? false });
        });

        app.MapGet("/team", (HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Unauthorized();
            var team = api.Seed["teams"]!.AsArray().First(t => (string?)t!["name"] == grant.Team)!;
            return Results.Json(new
            {
                device_posture_check_interval = (int?)team["device_posture_check_interval"] ?? 30,
                device_info_interval = (int?)team["device_info_interval"] ?? 30,
                offline_device_posture_check_interval = (int?)team["offline_device_posture_check_interval"] ?? 5,
                windows_lock_screen_timeout = (int?)team["windows_lock_screen_timeout"] ?? 360
            });
        });

        // The app signs a device in with this token; a device keeps its token until it asks again.
        app.MapPost("/device/login-token", (HttpRequest request) =>
        {
            var deviceId = (string?)request.Form["device_id"];
            if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(request.Form["os"]))
                return Results.Json(new { error = "bad_request", error_description = "device_id and os required" }, statusCode: 400);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            DeviceTokens[deviceId] = token;
            return Results.Json(new { device_token = token });
        });

        // Push notifications: a websocket per signed-in client, opened with its access token.
        app.Map("/ws", async (HttpContext context) =>
        {
            var grant = api.Tokens.Check(context.Request);
            if (!context.WebSockets.IsWebSocketRequest || grant == null)
            {
                context.Response.StatusCode = 401;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            PushClients[socket] = grant;
            var buffer = new byte[1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                    if ((await socket.ReceiveAsync(buffer, context.RequestAborted)).MessageType == WebSocketMessageType.Close)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception) { }
            finally
            {
                PushClients.TryRemove(socket, out _);
            }
        });

        // Admin: body {"data":{"action","gateway_id","device_id","user_id"},"notification":{"title","body"}};
        // query user_uuid (optional) limits it to that user's clients. Answers how many got it.
        app.MapPost("/admin/push", async (HttpRequest request) =>
        {
            var payload = (await JsonNode.ParseAsync(request.Body))!.ToJsonString();
            var userUuid = (string?)request.Query["user_uuid"];
            var sent = 0;
            foreach (var (socket, grant) in PushClients)
            {
                if (socket.State != WebSocketState.Open || (userUuid != null && grant.UserUuid != userUuid)) continue;
                await socket.SendAsync(Encoding.UTF8.GetBytes(payload), WebSocketMessageType.Text, true, CancellationToken.None);
                sent++;
            }
            return Results.Json(new { sent });
        });

        // Who has a push channel open (for runs and tests to wait on).
        app.MapGet("/admin/push", () => Results.Json(new { connected = PushClients.Values.Select(g => g.UserUuid) }));
    }

    private static IResult Unauthorized() =>
        Results.Json(new { error = "unauthorized", error_description = "invalid access token" }, statusCode: 401);

    private static JsonObject? FindUserByUuid(ApiState api, string uuid) =>
        api.Seed["teams"]?.AsArray().SelectMany(t => t!["users"]!.AsArray())
            .FirstOrDefault(u => (string?)u!["uuid"] == uuid)?.AsObject();
}
