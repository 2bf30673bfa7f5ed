// Stand-in for the provider's update service, for runs and tests on this machine only: answers
// POST /updates/app from the app version in the User-Agent and the channel, serves the manifest of
// each package in seed.json ("updates"), signed with the stand-in's own ECDSA P-256 key, and the
// package itself. Sizes and SHA-256 checksums are computed from the package files at start.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TordeTraApi;

public static class UpdateEndpoints
{
    public static void Map(WebApplication app, ApiState api)
    {
        var updates = api.Seed["updates"]!;
        var seedDir = Path.GetDirectoryName(Path.GetFullPath(app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        var signingKey = ECDsa.Create();
        signingKey.ImportPkcs8PrivateKey(Convert.FromBase64String((string)updates["private_key"]!), out _);

        // Published once: the checksum and size stay those of the file at start.
        var packages = updates["packages"]!.AsArray().Select(p => p!.AsObject()).ToDictionary(
            p => (string)p["channel"]!,
            p =>
            {
                var file = Path.Combine(seedDir, (string)p["file"]!);
                if (!File.Exists(file)) // a seed copied elsewhere keeps the shipped package
                    file = Path.Combine(AppContext.BaseDirectory, (string)p["file"]!);
                var bytes = File.ReadAllBytes(file);
                return (Seed: p, File: file, Size: bytes.LongLength, Checksum: Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
            });

        app.MapPost("/updates/app", (HttpRequest request) =>
        {
            if (request.Headers.Authorization.Count > 0 && api.Tokens.Check(request) == null)
                return Results.Json(new { error = "unauthorized", error_description = "invalid token" }, statusCode: 401);

            var appVersion = request.Headers.UserAgent.ToString().Split(';')
                .FirstOrDefault(part => part.StartsWith("app_version="))?["app_version=".Length..];
            if (!Version.TryParse(appVersion, out var current))
                return Results.Json(new { error = "bad_request", error_description = "no app version" }, statusCode: 400);

            var channel = request.Form["channel"].ToString();
            if (!packages.TryGetValue(channel, out var package))
                return Results.Json(new { error = "not_found", error_description = "no such channel" }, statusCode: 404);

            if (Version.Parse((string)package.Seed["version"]!) <= current)
                return Results.Json(new { update_available = false, data = (object?)null });

            return Results.Json(new
            {
                update_available = true,
                data = new
                {
                    manifest_url = $"{request.Scheme}://{request.Host}/updates/manifest/{channel}",
                    forced_update_after = (string?)package.Seed["forced_update_after"]
                }
            });
        });

        app.MapGet("/updates/manifest/{channel}", (HttpRequest request, string channel) =>
        {
            if (!packages.TryGetValue(channel, out var package))
                return Results.Json(new { error = "not_found" }, statusCode: 404);

            var manifest = new JsonObject
            {
                ["version"] = (string)package.Seed["version"]!,
                ["full_version"] = (string)package.Seed["full_version"]!,
                ["channel"] = channel,
                ["url"] = $"{request.Scheme}://{request.Host}/updates/package/{channel}",
                ["size"] = package.Size,
                ["checksum"] = package.Checksum,
                ["thumbprint"] = (string?)package.Seed["thumbprint"]
            }.ToJsonString();
            var signature = signingKey.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256);
            return Results.Json(new { manifest, signature = Convert.ToBase64String(signature), key_id = (string)updates["key_id"]! });
        });

        app.MapGet("/updates/package/{channel}", (string channel) =>
            packages.TryGetValue(channel, out var package)
                ? Results.File(package.File, "application/octet-stream", Path.GetFileName(package.File))
                : Results.NotFound());
    }
}
