// Stand-in for the provider's web API (see Program.cs): the device posture endpoints, as far as
// signing in needs them (requirements from seed.json, inventory kept per device).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace TordeTraApi;

public static class DeviceEndpoints
{
    /// <summary>The last inventory each device posted, by device id.</summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Inventories = new();

    public static void Map(WebApplication app, ApiState api)
    {
        app.MapGet("/device/get-requirements", (HttpRequest request) =>
        {
            if (api.Tokens.Check(request) == null)
                return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var requirements = api.Seed["requirements"]?.DeepClone() ??
                               new JsonObject { ["geo_restrictions"] = false, ["device_posture_check"] = new JsonArray(), ["torrents"] = new JsonArray() };
            return Results.Json(requirements);
        });

        app.MapPost("/device/inventory", (HttpRequest request) =>
        {
            if (api.Tokens.Check(request) == null)
                return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var form = request.Form;
            Inventories[(string?)form["device_id"] ?? ""] = form.ToDictionary(f => f.Key, f => f.Value.ToString());
            return Results.Json(new { });
        });
    }
}
