// Stand-in for the provider's web API (and its push websocket), for runs and tests on this
// machine only. Serves just the endpoints the services call, from the state in seed.json.
// Start: dotnet run --project stubs/TordeTraApi -- --urls http://127.0.0.1:5080 [--seed file]
using System.Text.Json.Nodes;
using TordeTraApi;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var seedPath = app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var api = new ApiState(JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject());
app.UseWebSockets();

// What the desktop app itself calls to get its first tokens.
app.MapPost("/auth/login", (HttpRequest request) =>
{
    var form = request.Form;
    var user = api.FindUser(form["team"]!, form["username"]!);
    if (user == null || (string?)user["password"] != form["password"])
        return Results.Json(new { error = "unauthorized" }, statusCode: 401);
    return Results.Json(api.Tokens.Issue(form["team"]!, (string)user["uuid"]!));
});

UpdateEndpoints.Map(app, api);
GatewayEndpoints.Map(app, api);
UserEndpoints.Map(app, api);
PostureEndpoints.Map(app, api);
WireGuardEndpoints.Map(app, api);

app.Run();
