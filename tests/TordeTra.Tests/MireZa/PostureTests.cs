/*
 * Checks device posture through a running MireZa service. After loginDetails, the test polls the
 * API's admin view until it holds both a posture result and an inventory for the signed-in device.
 * Before a connect, a failing seed or an API that never answers makes the service answer
 * posture-check-disconnect with its reason. The failing seeds are written to temp files for a
 * separate StandInApi, so the shared fixture's seed stays as it is.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace TordeTra.Tests.MireZa;

/// <summary>Device posture (M20) through the service: the periodic job after loginDetails, the check before connect.</summary>
[Collection("Pipes")]
public class PostureTests(StandInApi api) : IClassFixture<StandInApi>
{
    [Fact]
    public async Task LoginDetailsStartsPostureAndTheApiGetsAPassingCheckAndTheInventory()
    {
        await using var run = new MireZaRun(api);
        // The device uuid returned by the sign-in is the key of the admin query below.
        var (device, _) = await run.SignIn(api);
        run.Send("loginDetails", "acme", "bob@acme.test");
        await run.App.Expect("checkConnectionCreator;correct;none");
        JsonNode state = null!;
        // Up to 100 polls 100 ms apart, about 10 s, since posture and inventory arrive from the
        // job that loginDetails starts.
        for (var i = 0; i < 100; i++)
        {
            state = await api.Get("/admin/device/" + device);
            if (state["posture"] != null && state["inventory"] != null) break;
            await Task.Delay(100);
        }
        // The state JSON is passed as the failure message, so a failed check shows what the API
        // held.
        Assert.True((bool)state["posture"]!["passed"]!, state.ToJsonString());
        Assert.Equal("Linux", (string?)state["inventory"]!["os"]);
        Assert.Contains("os_version", (string?)state["inventory"]!["version"]);
        Assert.Contains("API /get-antivirus-process-list (200)", run.Log());
    }

    /// <summary>A seed whose requirements this machine fails: a missing file, or a geo restriction on 127.0.0.1.</summary>
    [Theory]
    [InlineData("file", "Rule c4e1a7f0-0000-4000-8000-0000000000e2: file /etc/no-such-file not found")]
    [InlineData("geo", "Access from 127.0.0.1 is restricted")]
    public async Task ConnectWithAFailedCheckAnswersPostureCheckDisconnect(string failure, string message)
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(Built.Output("stubs/TordeTraApi"), "seed.json")))!;
        var acme = seed["posture"]!["teams"]!["acme"]!;
        if (failure == "file")
            acme["device_posture_check"]![1]!["rules"]!["file_location"]![0]!["path"] = "/etc/no-such-file";
        else
            (acme["geo_restrictions"], acme["blocked_addresses"]) = (true, new JsonArray("127.0.0.1"));
        var path = Path.Combine(Path.GetTempPath(), $"seed-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, seed.ToJsonString());
        try
        {
            using var failing = new StandInApi("--seed " + path);
            await using var run = new MireZaRun(failing);
            await run.SignIn(failing);
            run.Send("connect", "openvpn", "gw-1", "false");
            // The message must match the reason the seed produces, including the rule uuid of the
            // file case.
            await run.App.Expect("posture-check-disconnect;" + message);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>An API that takes connections but answers none: the check cannot be made, so it is not passed.</summary>
    [Fact]
    public async Task ConnectWhenThePostureCheckCannotReachTheApiAnswersPostureCheckDisconnect()
    {
        // This API serves the sign-in only; afterwards it is disposed and its port is taken by a
        // listener.
        var gone = new StandInApi();
        await using var run = new MireZaRun(gone);
        await run.SignIn(gone);
        gone.Dispose();
        // Reuses the disposed API's port, so the service's next request lands on a server that
        // accepts the connection and closes it at once without a reply.
        var silent = new TcpListener(IPAddress.Loopback, new Uri(gone.Url).Port);
        silent.Start();
        // The accept loop is not awaited and runs until the listener is stopped in the finally.
        _ = Task.Run(async () => { while (true) (await silent.AcceptTcpClientAsync()).Close(); });
        try
        {
            run.Send("connect", "openvpn", "gw-1", "false");
            // Waits up to 40 s for the get-requirements failure to be reported.
            await run.App.Until("posture-check-disconnect;Network request to get-requirements failed", 40000);
        }
        finally
        {
            silent.Stop();
        }
    }
}
