/*
 * Sends pushes through the API's Push call to a signed-in service and watches what reaches the app
 * and updater pipes and the service log. Pushes aimed at a device or a user are first sent with a
 * wrong target and then with the right one, so any reply to a wrong one would come before the
 * expected line. Where a push has no reply of its own, a checkAppUpdate push followed by its
 * manualCheckUpdate on the updater pipe marks that the earlier push has been handled.
 */
namespace TordeTra.Tests.MireZa;

/// <summary>Push notifications over the websocket (M21): each kind, matching and not, and the guards.</summary>
[Collection("Pipes")]
public class PushTests(StandInApi api) : IClassFixture<StandInApi>
{
    /// <summary>
    /// Bob's user uuid, used as the target of user-aimed pushes and when counting his push
    /// channels.
    /// </summary>
    private const string Bob = "7f1c2d3e-0000-4000-8000-000000000002";

    [Fact]
    public async Task RefreshAndUpdatePushesReachTheAppAndTheUpdater()
    {
        await using var run = new MireZaRun(api);
        await run.SignIn(api);
        // refreshUser and refreshTeam each send refreshData to the app and setDebugMode;true to
        // the updater.
        await api.Push("refreshUser");
        await run.App.Expect("refreshData");
        await run.Updater.Expect("setDebugMode;true");
        await api.Push("refreshTeam");
        await run.App.Expect("refreshData");
        await run.Updater.Expect("setDebugMode;true");
        await api.Push("checkAppUpdate");
        await run.Updater.Expect("manualCheckUpdate");
        // The log is checked first, so the posture run seen afterwards comes from the
        // refreshDevicePostureCheck push.
        Assert.DoesNotContain("Device Posture Check Starts", run.Log());
        await api.Push("refreshDevicePostureCheck");
        await run.WaitForLog("Device Posture Check Starts");
        Assert.Contains("Device Posture Check Starts", run.Log());
    }

    [Fact]
    public async Task ForcedLogOutNeedsThisDeviceAndLogsOutOnce()
    {
        await using var run = new MireZaRun(api);
        var (device, tokens) = await run.SignIn(api);
        // A push for the all-zero device does not match this device, so only the next push is
        // answered.
        await api.Push("forcedLogOut", "other device", device: "00000000-0000-0000-0000-000000000000");
        await api.Push("forcedLogOut", "removed by admin", device: device);
        await run.App.Expect("forced-logout;removed by admin");
        await run.Updater.Expect("logOut");
        // The app's own log out right after is the same one: skipped.
        run.Send("logOut");
        run.Send("manualCheckUpdate");
        await run.Updater.Expect("manualCheckUpdate");
        // A new login ends the guard.
        tokens = await api.Login("bob@acme.test", "bob-pass");
        run.Send(["loginCompleted", .. tokens]);
        await run.Updater.Expect("logIn;" + tokens[0]);
        run.Send("logOut");
        await run.Updater.Expect("logOut");
    }

    [Fact]
    public async Task ExpiredLogOutTellsTheAppAndLogsOut()
    {
        await using var run = new MireZaRun(api);
        await run.SignIn(api);
        await api.Push("expiredLogOut");
        await run.App.Expect("logout");
        await run.Updater.Expect("logOut");
        // After an expired logout bob has no push channels left.
        await api.WaitForPushChannels(Bob, 0);
    }

    [Fact]
    public async Task ForcedResetPinBioNeedsDeviceAndUserToMatch()
    {
        await using var run = new MireZaRun(api);
        var (device, _) = await run.SignIn(api);
        // One push targets the right device with the wrong user, the next the right user on the
        // wrong device. Only a push that matches both, or one that names neither, reaches the app.
        await api.Push("forcedResetPinBio", "wrong user", device: device, user: "7f1c2d3e-0000-4000-8000-000000000001");
        await api.Push("forcedResetPinBio", "wrong device", device: "00000000-0000-0000-0000-000000000000", user: Bob);
        await api.Push("forcedResetPinBio", "this one", device: device, user: Bob);
        await run.App.Expect("forced-reset-pin-bio;this one");
        await api.Push("forcedResetPinBio", "everyone");
        await run.App.Expect("forced-reset-pin-bio;everyone");
    }

    [Fact]
    public async Task ForcedDisconnectWithoutATunnelSaysNothingWasDisconnected()
    {
        await using var run = new MireZaRun(api);
        await run.SignIn(api);
        await api.Push("forcedDisconnect", "gateway closed", gateway: "gw-1");
        // false in the reply says no tunnel was disconnected, followed by the push's text.
        await run.App.Expect("forced-disconnect;false;gateway closed");
    }

    [Fact]
    public async Task ForcedReconnectsWithinTheCooldownAreCoalesced()
    {
        await using var run = new MireZaRun(api);
        await run.SignIn(api);
        // The first forcedReconnect is handled without coalescing. The second comes within the
        // cooldown and is logged as coalesced.
        await api.Push("forcedReconnect");
        await api.Push("checkAppUpdate");
        await run.Updater.Expect("manualCheckUpdate");
        Assert.DoesNotContain("Forced reconnect coalesced", run.Log());
        await api.Push("forcedReconnect");
        await api.Push("checkAppUpdate");
        await run.Updater.Expect("manualCheckUpdate");
        Assert.Contains("Forced reconnect coalesced", run.Log());
    }
}
