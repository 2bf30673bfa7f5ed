// Stand-in for the provider's device posture endpoints (requirements, the check of posted results,
// inventory, antivirus process list), for runs and tests on this machine only. The requirements per
// team and the antivirus list come from seed.json ("posture"). A rule may carry a "minimum" the
// client never sees (app_version, os_version build number); a team may list "blocked_addresses"
// its geo restriction turns away. Posted results are judged against the team's requirements; the
// last verdict and the last inventory of each device are kept in memory (GET /admin/device/{id}).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TordeTraApi;

public static class PostureEndpoints
{
    /// <summary>A device's last check: the failure (null when passed) and each rule's reason (null when passed).</summary>
    private record Verdict(string UserUuid, string? Error, string? Failure, Dictionary<string, string?> Rules, DateTime At);

    public static void Map(WebApplication app, ApiState api)
    {
        var verdicts = new ConcurrentDictionary<string, Verdict>();
        var inventories = new ConcurrentDictionary<string, JsonObject>();

        JsonObject RequirementsOf(string team) => api.Seed["posture"]?["teams"]?[team]?.AsObject() ?? new JsonObject();

        app.MapGet("/device/get-requirements", (HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Error(401, "unauthorized");
            var team = RequirementsOf(grant.Team);
            // Only what DeviceRequirements reads; the server's own keys stay here.
            return Results.Json(new JsonObject
            {
                ["geo_restrictions"] = (bool?)team["geo_restrictions"] ?? false,
                ["device_posture_check"] = new JsonArray(RulesOf(team).Select(r => (JsonNode)new JsonObject
                {
                    ["uuid"] = (string?)r["uuid"],
                    ["run_periodically"] = (bool?)r["run_periodically"] ?? false,
                    ["rules"] = r["rules"]?.DeepClone() ?? new JsonObject()
                }).ToArray()),
                ["torrents"] = team["torrents"]?.DeepClone() ?? new JsonArray()
            });
        });

        app.MapPost("/device/check-requirements", async (HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Error(401, "unauthorized");
            var form = await request.ReadFormAsync();
            var device = DeviceOf(request, form);
            var team = RequirementsOf(grant.Team);
            string? error = null, failure = null;
            var reasons = new Dictionary<string, string?>();
            try
            {
                var posted = JsonNode.Parse(form["list"].ToString())!.AsObject();
                var address = request.HttpContext.Connection.RemoteIpAddress?.ToString();
                if ((bool?)team["geo_restrictions"] == true &&
                    team["blocked_addresses"]?.AsArray().Any(a => (string?)a == address) == true)
                    (error, failure) = ("geo_restriction", $"Access from {address} is restricted");

                var results = posted["device_posture_check"] as JsonArray ?? new JsonArray();
                var earlier = verdicts.TryGetValue(device, out var last) ? last.Rules : new Dictionary<string, string?>();
                foreach (var rule in RulesOf(team))
                {
                    var uuid = (string)rule["uuid"]!;
                    var result = results.FirstOrDefault(r => (string?)r?["uuid"] == uuid);
                    // The client leaves a rule that doesn't run periodically out of its later checks,
                    // so that rule's earlier verdict stands.
                    var why = result != null ? Judge(rule, result)
                        : (bool?)rule["run_periodically"] != true && earlier.TryGetValue(uuid, out var before) ? before
                        : "no result";
                    reasons[uuid] = why;
                    if (why != null && failure == null)
                        (error, failure) = ("failed_device_posture_check", $"Rule {uuid}: {why}");
                }

                var torrents = posted["torrents"] as JsonArray ?? new JsonArray();
                foreach (var torrent in team["torrents"]?.AsArray() ?? new JsonArray())
                {
                    var result = torrents.FirstOrDefault(t => (string?)t?["uuid"] == (string?)torrent!["uuid"]);
                    var why = result == null ? ": no result" : (bool?)result["result"] != false ? " is running" : null;
                    if (why != null && failure == null)
                        (error, failure) = ("failed_device_posture_check", $"Torrent client {torrent!["name"]}{why}");
                }
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
            {
                return Error(400, "bad_request", "list is not a posture check result");
            }

            verdicts[device] = new Verdict(grant.UserUuid, error, failure, reasons, DateTime.UtcNow);
            Console.WriteLine($"check-requirements device={device} {(failure == null ? "passed" : "failed: " + failure)}");
            return failure == null ? Results.Json(new { }) : Error(403, error!, failure);
        });

        app.MapPost("/device/inventory", async (HttpRequest request) =>
        {
            var grant = api.Tokens.Check(request);
            if (grant == null) return Error(401, "unauthorized");
            var form = await request.ReadFormAsync();
            var inventory = new JsonObject { ["user_uuid"] = grant.UserUuid, ["received_at"] = DateTime.UtcNow };
            foreach (var (key, value) in form)
                inventory[key] = value.ToString();
            inventories[DeviceOf(request, form)] = inventory;
            return Results.Json(new { });
        });

        // Called before sign-in, so without a token.
        app.MapGet("/device/get-antivirus-process-list", () =>
            Results.Json(api.Seed["posture"]?["antivirus"]?.DeepClone() ?? new JsonArray()));

        // For tests: what the API last judged and received for a device.
        app.MapGet("/admin/device/{id}", (string id) =>
        {
            var verdict = verdicts.TryGetValue(id, out var v) ? v : null;
            return Results.Json(new
            {
                posture = verdict == null ? null : new
                {
                    passed = verdict.Failure == null, error = verdict.Error, error_description = verdict.Failure,
                    rules = verdict.Rules, user_uuid = verdict.UserUuid, checked_at = verdict.At
                },
                inventory = inventories.TryGetValue(id, out var inventory) ? inventory : null
            });
        });
    }

    private static IEnumerable<JsonNode> RulesOf(JsonObject team) =>
        team["device_posture_check"]?.AsArray().OfType<JsonNode>() ?? [];

    /// <summary>
    /// Why the client's result falls short of what the rule asks, or null when it passes. A flag of
    /// true asks for true; os_version and app_version are asked for and held to the rule's minimum;
    /// each file, service, process and registry entry must come back present.
    /// </summary>
    private static string? Judge(JsonNode rule, JsonNode result)
    {
        var minimum = rule["minimum"];
        foreach (var (kind, ask) in rule["rules"]?.AsObject() ?? new JsonObject())
        {
            if (ask == null) continue;
            var got = result[kind];
            switch (kind)
            {
                case "app_version":
                    if (got == null) return "app_version not reported";
                    if (Below((string?)got, (string?)minimum?["app_version"]))
                        return $"app_version {got} is below {minimum!["app_version"]}";
                    break;
                case "os_version":
                    if (got == null) return "os_version not reported";
                    if (Below((string?)got["build_number"], (string?)minimum?["os_version"]))
                        return $"os_version build {got["build_number"]} is below {minimum!["os_version"]}";
                    break;
                case "antivirus":
                    if ((bool)ask && (got as JsonArray)?.Count is not > 0) return "no antivirus running";
                    break;
                case "domain":
                    if ((bool?)got != true) return $"not in domain {ask}";
                    break;
                case "registry":
                    if (Missing(ask, got, e => (string?)e["value"] != null) is { } key)
                        return $"registry value {key["path"]}\\{key["key"]} not found";
                    break;
                case "file_location":
                    if (Missing(ask, got, e => (bool?)e["result"] == true) is { } file) return $"file {file["path"]} not found";
                    break;
                case "running_service":
                    if (Missing(ask, got, e => (bool?)e["result"] == true) is { } service) return $"service {service["name"]} not running";
                    break;
                case "running_process":
                    if (Missing(ask, got, e => (bool?)e["result"] == true) is { } process) return $"process {process["name"]} not running";
                    break;
                default: // disk_encryption_enabled, smb1_disabled, firewall_enabled, lock_screen_enabled
                    if ((bool)ask && (bool?)got != true) return got == null ? $"{kind} not reported" : $"{kind} is false";
                    break;
            }
        }
        return null;
    }

    /// <summary>The first entry the rule asks for whose result (matched by uuid) is absent or not ok.</summary>
    private static JsonNode? Missing(JsonNode asked, JsonNode? got, Func<JsonNode, bool> ok) =>
        asked.AsArray().FirstOrDefault(a =>
            (got as JsonArray)?.FirstOrDefault(e => (string?)e?["uuid"] == (string?)a!["uuid"]) is not { } e || !ok(e));

    /// <summary>Whether a dotted version is below the minimum, part by part (no minimum: never).</summary>
    private static bool Below(string? version, string? minimum)
    {
        if (minimum == null) return false;
        long[] Parts(string? v) => Regex.Matches(v ?? "", @"\d+").Select(m => long.Parse(m.Value)).ToArray();
        var (a, b) = (Parts(version), Parts(minimum));
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var (x, y) = (i < a.Length ? a[i] : 0, i < b.Length ? b[i] : 0);
            if (x != y) return x < y;
        }
        return false;
    }

    private static IResult Error(int status, string error, string? description = null) =>
        Results.Json(new { error, error_description = description ?? error }, statusCode: status);

    /// <summary>The form's device_id, else the device_uuid of the User-Agent ("os=..;...;device_uuid=..;").</summary>
    private static string DeviceOf(HttpRequest request, IFormCollection form) =>
        form["device_id"].ToString() is { Length: > 0 } id ? id
            : Regex.Match(request.Headers.UserAgent.ToString(), @"(?:^|;)device_uuid=([^;]*)").Groups[1].Value;
}
