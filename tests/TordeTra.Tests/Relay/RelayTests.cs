using TordeTra.Tests.MireZa;

namespace TordeTra.Tests.Relay;

/// <summary>The update relay (M17) and the updater's requests (M22): both services, the test as the app.</summary>
[Collection("Pipes")]
public class RelayTests
{
    [Fact]
    public async Task UpdaterRequestsAreAnsweredAndTheAppsCheckAndInstallReachTheUpdater()
    {
        using var api = new StandInApi();
        await using var relay = new RelayRun(api);
        var run = relay.Service;
        // getDeviceUUID answered with receiveDeviceUUID
        await relay.WaitForUpdaterLog("DeviceUUID set");
        await run.Connect();
        // MitaZo's first answers may come before the reply to authorization
        run.Send("authorization", "client1", "4.7.0", "Local", "S-1-5-21-1-2-3-1001");
        await run.App.Until("connectionStatusVerification;");
        // clientConnected starts a check; nobody signed in, so the download is installed at once
        await run.App.Until("updateError;signature-verification-failed", 40000);
        var tokens = await api.Login("bob@acme.test", "bob-pass");
        run.Send("loginCompleted", "refused", tokens[1], "acme", tokens[3], tokens[4]);
        // the API refuses the token: issueNewToken, MireZa renews it and answers issueToken
        await run.App.Until("updateReady;");
        Assert.Contains("Service received: issueToken", relay.UpdaterLog());

        run.Send("manualCheckUpdate");
        await run.App.Until("checkingUpdate");
        Assert.Equal(["updateFound", "4.8.0", "true", "false", "true"], await run.App.Until("updateFound;"));
        Assert.Equal(["true", "false"], (await run.App.Until("updateReady;"))[2..]);

        run.Send("installUpdate");
        // Authenticode is Windows-only: installationFailed, and MireZa restores what getAppState saved
        await run.App.Until("updateError;signature-verification-failed", 40000);
        await run.WaitForLog("Access token restored after failed update");
        Assert.Contains("Pre-update state saved: PreUpdateState[ClientConnected=True, HasToken=True", run.Log());
        Assert.Contains("Launching client app (was connected before failed update)", run.Log());
    }

    [Fact]
    public async Task AnUpdaterStartedFirstGetsTheUuidTheSessionLoginDebugModeAndLogOut()
    {
        using var api = new StandInApi();
        await using var relay = new RelayRun(api, updaterFirst: true);
        var run = relay.Service;
        await run.Connect();
        // MitaZo's first answers may come before the reply to authorization
        run.Send("authorization", "client1", "4.7.0", "Local", "S-1-5-21-1-2-3-1001");
        await run.App.Until("connectionStatusVerification;");
        await relay.WaitForUpdaterLog("DeviceUUID set");
        await relay.WaitForUpdaterLog("Starting update check (trigger: ClientStart)");
        run.Send(["loginCompleted", .. await api.Login("bob@acme.test", "bob-pass")]);
        await relay.WaitForUpdaterLog("Service received: logIn");
        run.Send("loginDetails", "acme", "bob@acme.test");
        await relay.WaitForUpdaterLog("Debug mode set to: True");
        run.Send("logOut");
        await relay.WaitForUpdaterLog("Full command: logOut");
    }
}
