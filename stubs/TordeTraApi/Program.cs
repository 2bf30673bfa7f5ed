// Stand-in for the provider's web API (and its push websocket), for runs and tests on this
// machine only. Serves just the endpoints the services call, from the state in seed.json.
// Start: dotnet run --project stubs/TordeTraApi -- --urls http://127.0.0.1:5080 [--seed file]
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var seedPath = app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
app.UseWebSockets();

app.Run();
