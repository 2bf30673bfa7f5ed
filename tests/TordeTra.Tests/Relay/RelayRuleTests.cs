using System.Diagnostics;
using Microsoft.AspNetCore.DataProtection;
using MireZa.TordeTra.Main.Storage;
using MireZa.TordeTra.Services.Client.Boundary;
using MireZa.TordeTra.Services.Client.Domain;
using TordeTra.Tests.MireZa;

namespace TordeTra.Tests.Relay;

/// <summary>MireZa's rules for the updater's messages; the test plays MitaZo and the app over the real pipes.</summary>
[Collection("Pipes")]
public class RelayRuleTests(WireGuardGatewayFixture gw) : IClassFixture<WireGuardGatewayFixture>
{
    [Theory]
    [InlineData(4, true)]
    [InlineData(6, false)]
    public void PreUpdateStateIsUsedOnlyWhileRecent(int minutesAgo, bool used)
    {
        var file = Path.Combine(Path.GetTempPath(), "preupdate-" + Guid.NewGuid().ToString("N"));
        var storage = new Storage(file, WireGuardRuleTests.Log, new EphemeralDataProtectionProvider().CreateProtector("t"));
        storage.SetPreUpdateState(new PreUpdateState(true, "token") { SavedAt = DateTime.UtcNow.AddMinutes(-minutesAgo) });
        Assert.Equal(used, new PreUpdateRepository(storage, WireGuardRuleTests.Log).GetPreUpdateStateIfRecent() != null);
        // a stale state is dropped, not kept for later
        Assert.Equal(used, storage.GetPreUpdateState() != null);
        File.Delete(file);
    }

    [Fact]
    public async Task PingIsAnsweredAndMissingUpdateFlagsTakeTheirDefaults()
    {
        await using var run = new MireZaRun(gw.Api);
        await run.Connect();
        await run.Authorize(); // the handshake has opened the reply pipe
        await run.Updater.Expect("clientConnected;True");
        await run.SendAsUpdater("ping");
        await run.Updater.Expect("connectToUpdater;true");
        await run.SendAsUpdater("updateReady"); // no manifest: dropped, the app's next line is noUpdate
        foreach (var (sent, app) in new[]
                 {
                     ("noUpdate", "noUpdate"), ("updateReady;{}", "updateReady;{};false;false"), ("updateReady;{};true", "updateReady;{};true;false"),
                     ("updateFound;4.8.0;true", "updateFound;4.8.0;true;;true"), ("updateFound;4.8.0;true;true", "updateFound;4.8.0;true;true;true")
                 })
        {
            await run.SendAsUpdater(sent);
            Assert.Equal(app, string.Join(';', await run.App.Expect(sent.Split(';')[0])));
        }
    }

    [Fact]
    public async Task AForcedInstallKeepsTheTunnelThroughTheAppsCloseAndItsCompletionRestores()
    {
        await using var run = new MireZaRun(gw.Api);
        try
        {
            await run.SignIn(gw.Api);
            run.Send("connect", "wireguard", WireGuardGatewayFixture.Gateway, "false");
            await run.App.Until($"connectionStatusUpdate;wireguard;connected;{WireGuardGatewayFixture.Gateway}", 60000);
            await run.SendAsUpdater("forceInstallUpdate;{}");
            await run.App.Until("installUpdate;{}");
            await run.SendAsUpdater("getAppState");
            await run.Updater.Until("appState");

            // the installer closes the app: update mode keeps the tunnel
            run.CloseSession();
            await run.Updater.Until("clientConnected;False");
            await run.WaitForLog("Waiting for client", 2);
            Assert.True(WireGuardRun.TunnelUp());

            await run.SendAsUpdater("installationCompleted");
            await run.WaitForLog("Client not found"); // the relaunch, followed to where Linux ends it
            foreach (var step in new[] { "Access token restored after update", "DCO adapter check completed", "TAP adapter check completed", "Launching client app (was connected before update)" })
                Assert.Contains(step, run.Log());

            // update mode is over: the next session finds the tunnel, and its close ends it
            using var app = new Lines(run.Pipe("RelaunchedAppPipe"));
            await run.Connect("RelaunchedAppPipe");
            run.Send("authorization", "client1", "4.7.0", "Local", "S-1-5-21-1-2-3-1001");
            await app.Until("connectionStatusVerification;connected;true;");
            run.CloseSession();
            await gw.WaitForGatewayLog("sess_end");
        }
        finally
        {
            if (WireGuardRun.TunnelUp()) Process.Start("ip", "link delete TordeTra").WaitForExit(5000);
        }
    }
}
