namespace TordeTra.Tests.MireZa;

/// <summary>Start, handshake, authorization and the session's open and close (M1, M2, M3, M18, M24).</summary>
[Collection("Pipes")]
public class SessionTests(StandInApi api) : IClassFixture<StandInApi>
{
    [Fact]
    public async Task StartCreatesBothPipesAndWritesItsLog()
    {
        await using var run = new MireZaRun(api);
        await run.WaitForPipes();
        Assert.True(File.Exists(run.Pipe("TordeTraPipe")) && File.Exists(run.Pipe("MireZaPipe")));
        await run.WaitForLog("Waiting for client");
        Assert.Contains("Client pipe created successfully", run.Log());
        // setDeviceInfoAPI ran at start, with the app version read from run/TordeTra.exe.
        Assert.Contains("Device API info set", run.Log());
    }

    [Fact]
    public async Task HandshakeOpensTheReplyPipeItNames()
    {
        await using var run = new MireZaRun(api);
        using var other = new Lines(run.Pipe("OtherAppPipe"));
        await run.Connect("\\\\.\\pipe\\OtherAppPipe");
        await run.Updater.Expect("clientConnected;True");
        run.Send("authorization", "client1", "4.7.0", "Local", "S-1-5-21-1-2-3-1001");
        await other.Expect("connectionStatusVerification;disconnected;true;");
        Assert.False(run.App.IsConnected);
    }

    [Fact]
    public async Task AuthorizationRepliesWithTheDeviceUuidAndStoresTheIdentity()
    {
        await using var run = new MireZaRun(api);
        await run.Connect();
        var uuid = await run.Authorize();
        Assert.Matches("^[0-9A-F-]{36}$", uuid);
        // The identity holds the tokens: the stored refresh token is found again for this SID.
        var tokens = await api.Login("alice@acme.test", "alice-pass");
        run.Send(["loginCompleted", .. tokens]);
        await run.Updater.Until("logIn;" + tokens[0]);
        run.Send("getAccessToken");
        Assert.Equal("acme", (await run.App.Expect("autoLoginToken;"))[2]);
        Assert.Equal(uuid, await run.Authorize());
    }

    [Fact]
    public async Task SessionOpenAndCloseAreToldToTheUpdater()
    {
        await using var run = new MireZaRun(api);
        await run.Connect();
        await run.Updater.Expect("clientConnected;True");
        run.CloseSession();
        await run.Updater.Expect("clientConnected;False");
        // The next session is accepted on the recreated pipe.
        await run.WaitForLog("Waiting for client", 2);
        await run.Connect();
        await run.Updater.Expect("clientConnected;True");
    }

    [Fact]
    public async Task StopDisconnectsForShutdownAndExits()
    {
        await using var run = new MireZaRun(api);
        await run.Connect();
        await run.Updater.Expect("clientConnected;True");
        System.Diagnostics.Process.Start("kill", ["-TERM", run.Process.Id.ToString()]).WaitForExit();
        Assert.True(run.Process.WaitForExit(15000));
        Assert.Contains("Stopping service", run.Log());
        // The open session ends with the stop, and no new pipe waits for a client.
        Assert.Contains("ClientMessenger ended", run.Log());
    }
}
