namespace TordeTra.Tests.MireZa;

/// <summary>Login, tokens and log out (M4–M8, M16), and the identity and token rules under them.</summary>
[Collection("Pipes")]
public class LoginTests(StandInApi api) : IClassFixture<StandInApi>
{
    /// <summary>
    /// Bob's user uuid, which the replies below carry after the team name and which the push
    /// channel checks use.
    /// </summary>
    private const string Bob = "7f1c2d3e-0000-4000-8000-000000000002";

    [Fact]
    public async Task LoginDetailsStoresTheUserAndPassesDebugModeToTheUpdater()
    {
        await using var run = new MireZaRun(api);
        await run.SignIn(api);
        run.Send("loginDetails", "acme", "bob@acme.test");
        await run.App.Expect("checkConnectionCreator;correct;none");
        await run.Updater.Expect("setDebugMode;true");
    }

    [Fact]
    public async Task LoginCompletedTellsTheUpdaterAndOpensThePushChannel()
    {
        await using var run = new MireZaRun(api);
        // Expects logIn;access;expiresIn at the updater, then a push channel open for the user.
        await run.SignIn(api);
    }

    [Fact]
    public async Task AutoLoginRenewsFromTheStoredRefreshTokenOrSaysNoSuchToken()
    {
        await using var run = new MireZaRun(api);
        await run.Connect();
        await run.Authorize();
        // Authorized but no loginCompleted yet, so nothing is stored to renew from.
        run.Send("getAccessToken");
        await run.App.Expect("autoLoginToken;noSuchToken");

        var tokens = await api.Login("bob@acme.test", "bob-pass");
        // The five login fields (access, refresh, team, user uuid, expires_in) follow the command
        // name as separate parts.
        run.Send(["loginCompleted", .. tokens]);
        await run.Updater.Until("logIn;" + tokens[0]);
        run.Send("getAccessToken");
        var reply = await run.App.Expect("autoLoginToken;");
        // A different access token shows the service renewed from the refresh token instead of
        // handing back the one it was given.
        Assert.NotEqual(tokens[0], reply[1]);
        Assert.Equal(["acme", Bob], reply[2..]);
        // The old refresh token was spent on the renewal; the new pair was stored and works.
        run.Send("getAccessToken");
        Assert.Equal(Bob, (await run.App.Expect("autoLoginToken;"))[3]);
    }

    [Fact]
    public async Task IssueAccessTokenAnswersTheAppAndTheUpdater()
    {
        await using var run = new MireZaRun(api);
        await run.SignIn(api);
        run.Send("issueAccessToken");
        var reply = await run.App.Expect("issuedToken;");
        // After the token come 3600, the team and Bob; the updater's issueToken line must carry
        // the same four fields.
        Assert.Equal(["3600", "acme", Bob], reply[2..]);
        Assert.Equal(reply[1..], (await run.Updater.Expect("issueToken;"))[1..]);
    }

    [Fact]
    public async Task DeviceLoginTokenComesWithTheDeviceUuid()
    {
        await using var run = new MireZaRun(api);
        await run.Connect();
        var device = await run.Authorize();
        run.Send("deviceLoginToken");
        var reply = await run.App.Expect("deviceLoginToken;");
        // Thirty-two lowercase hex digits, followed by the device UUID that authorization
        // returned.
        Assert.Matches("^[0-9a-f]{32}$", reply[1]);
        Assert.Equal(device, reply[2]);
    }

    [Fact]
    public async Task LogOutRevokesClearsClosesAndTellsTheUpdater()
    {
        await using var run = new MireZaRun(api);
        var (_, tokens) = await run.SignIn(api);
        run.Send("logOut");
        await run.Updater.Expect("logOut");
        // Zero open channels for Bob shows logOut closed the push channel before the revocation is
        // checked.
        await api.WaitForPushChannels(Bob, 0);
        // The sign-in refresh token is sent straight to the API; an unauthorized error means
        // logOut revoked it there.
        var renewal = await api.Post("/teams/acme/oauth/token", new() { ["grant_type"] = "refresh_token", ["refresh_token"] = tokens[1] });
        Assert.Equal("unauthorized", (string?)renewal["error"]);
        run.Send("getAccessToken");
        await run.App.Expect("autoLoginToken;noSuchToken");
    }

    [Fact]
    public async Task IdentityIgnoresServiceAccountsAndFallsBackToAHashPerClient()
    {
        await using var run = new MireZaRun(api);
        await run.Connect();
        // S-1-5-18 is the LocalSystem SID; tokens given under it are not kept, so getAccessToken
        // still finds none.
        await run.Authorize("S-1-5-18");
        run.Send(["loginCompleted", .. await api.Login("bob@acme.test", "bob-pass")]);
        await run.Updater.Until("logIn;");
        run.Send("getAccessToken");
        await run.App.Expect("autoLoginToken;noSuchToken");

        // With an unknown SID the identity falls back to the client id: client2 finds nothing,
        // while client1 gets back the token it stored.
        await run.Authorize("unknown", "client1");
        run.Send(["loginCompleted", .. await api.Login("bob@acme.test", "bob-pass")]);
        await run.Updater.Until("logIn;");
        await run.Authorize("unknown", "client2");
        run.Send("getAccessToken");
        await run.App.Expect("autoLoginToken;noSuchToken");
        await run.Authorize("unknown", "client1");
        run.Send("getAccessToken");
        await run.App.Expect("autoLoginToken;");
    }

    [Fact]
    public async Task RefusedRefreshTokenIsClearedAndTheUpdaterLoggedOut()
    {
        await using var run = new MireZaRun(api);
        await run.Connect();
        // Connect does not read clientConnected and Expect takes only the next line, so it is read
        // here before logIn can be expected.
        await run.Updater.Expect("clientConnected;True");
        await run.Authorize();
        var tokens = await api.Login("bob@acme.test", "bob-pass");
        // With an unusable refresh token, the issueAccessToken renewal fails, the stored pair is
        // dropped and the updater is logged out.
        run.Send("loginCompleted", tokens[0], "not-a-refresh-token", "acme", Bob, "3600");
        await run.Updater.Expect("logIn;");
        run.Send("issueAccessToken");
        await run.App.Expect("issuedToken;noSuchToken");
        await run.Updater.Expect("logOut");
        run.Send("getAccessToken");
        await run.App.Expect("autoLoginToken;noSuchToken");
    }

    [Fact]
    public async Task ExpiredOrRefusedAccessTokenIsRenewedInsideTheApiClient()
    {
        await using var run = new MireZaRun(api);
        await run.Connect();
        await run.Updater.Expect("clientConnected;True");
        await run.Authorize();
        // Expired by the client's own clock (under a minute left): renewed before sending.
        var tokens = await api.Login("bob@acme.test", "bob-pass");
        run.Send("loginCompleted", "stale", tokens[1], "acme", Bob, "30");
        // The updater still gets the token as given; the renewal shows only in loginDetails
        // succeeding.
        await run.Updater.Expect("logIn;stale");
        run.Send("loginDetails", "acme", "bob@acme.test");
        await run.App.Expect("checkConnectionCreator;correct;none");
        await run.Updater.Expect("setDebugMode;true");
        // Refused by the API: renewed and sent again.
        tokens = await api.Login("bob@acme.test", "bob-pass");
        run.Send("loginCompleted", "refused", tokens[1], "acme", Bob, "3600");
        await run.Updater.Expect("logIn;refused");
        run.Send("loginDetails", "acme", "bob@acme.test");
        await run.App.Expect("checkConnectionCreator;correct;none");
        await run.Updater.Expect("setDebugMode;true");
    }
}
