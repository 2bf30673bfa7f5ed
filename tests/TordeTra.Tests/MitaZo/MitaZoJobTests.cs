/*
 * Drives the updater program end to end through MitaZoRun for jobs U1 to U8, starting a new
 * StandInApi and program in every test. Started performs the handshake each job needs: once the
 * program asks with getDeviceUUID, it answers with a fixed device id before any token is sent.
 * Tests then send semicolon-separated commands and wait for reply lines by prefix, checking the
 * program's log, its encrypted storage and the downloaded package. Because Expect consumes the
 * lines it skips, each test reads replies in the order the program sends them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MitaZo.TordeTra.Update.Domain.Models;

namespace TordeTra.Tests.MitaZo;

/// <summary>Jobs U1-U8 of the updater, with the test playing MireZa over the real pipes.</summary>
[Collection("Pipes")]
public class MitaZoJobTests
{
    /// <summary>
    /// Fixed device id sent in the handshake; U2 looks for it in storage.
    /// </summary>
    const string DeviceUuid = "0d3c6a52-8a47-4f7e-9d3e-6c1b2a4f5e60";

    internal static async Task<MitaZoRun> Started(StandInApi? api = null)
    {
        var run = new MitaZoRun(api ?? new StandInApi());
        await run.StartAsync();
        // A null here would mean the reply pipe closed before the program asked.
        Assert.NotNull(await run.Expect("getDeviceUUID"));
        run.Send("receiveDeviceUUID;" + DeviceUuid);
        return run;
    }

    [Fact]
    public async Task U1_TheProgramStartsConnectsAndAsksForTheDeviceUuid()
    {
        await using var run = await Started();

        Assert.True(await run.Logged("Service connected: True"));
        Assert.Contains("NSIS startup sweep failed", run.Log);
    }

    [Fact]
    public async Task U1_WithoutItsPipeTheProgramExitsAsFailed()
    {
        // Launch does not set the run's process, so dispose skips the stop sequence; this test
        // kills a hung process itself.
        await using var run = new MitaZoRun(new StandInApi());
        // No folder for the pipe's socket: the pipe cannot be made.
        using var process = run.Launch("TMPDIR=/nonexistent");

        // Allows up to 60 s for the exit, and kills a hung process before the assertion so that it
        // does not outlive the test.
        var exited = process.WaitForExit(60000);
        if (!exited) process.Kill();
        Assert.True(exited);
        Assert.Equal(1, process.ExitCode);
        Assert.Contains("Failed to create service communication pipe", run.Log);
    }

    [Fact]
    public async Task U2_DeviceUuidIsStoredEncrypted()
    {
        await using var run = await Started();
        Assert.True(await run.Logged("DeviceUUID set"));

        // Storage opened with the service's key ring must return the plain id, while the raw file
        // must not contain it.
        Assert.Equal(DeviceUuid, run.Storage.GetDeviceUUID());
        Assert.DoesNotContain(DeviceUuid, File.ReadAllText(MitaZoRun.StorageFile));
    }

    [Fact]
    public async Task U3_LogInRunsAnAuthenticatedCheck()
    {
        await using var run = await Started();
        run.Send($"logIn;{run.Api.Token()};3600");

        // The flags after the version are compared as given: this login-started check reports
        // false in the first flag, where U4's manual check reports true.
        Assert.Equal("updateFound;4.8.0;false;false;true", await run.Expect("updateFound"));
        Assert.EndsWith(";false;false", await run.Expect("updateReady"));
    }

    [Fact]
    public async Task U4_ManualCheckDownloadsVerifiesAndReportsReady()
    {
        await using var run = await Started();
        run.Send($"issueToken;{run.Api.Token()};3600");
        run.Send("manualCheckUpdate");

        await run.Expect("checkingUpdate");
        Assert.Equal("updateFound;4.8.0;true;false;true", await run.Expect("updateFound"));
        // Exactly four fields are expected: the name, the manifest JSON and then two flags.
        var ready = (await run.Expect("updateReady"))!.Split(';');
        Assert.Equal(["true", "false"], ready[2..]);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(ready[1])!;
        var package = await File.ReadAllBytesAsync(Path.Combine(run.Api.Dir, "TordeTra-4.8.0.msi"));
        // The manifest checksum must be the hex SHA-256 of the package the API serves, compared
        // without regard to case.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(package)), manifest.Checksum, ignoreCase: true);

        run.Send("manualCheckUpdate");
        // A second manual check must report the same manifest JSON for the ready download.
        Assert.Equal(ready[1], (await run.Expect("updateReady"))!.Split(';')[1]);
    }

    [Fact]
    public async Task U5_ClientStartTriggersACheckWithoutManualMessages()
    {
        await using var run = await Started();
        run.Send($"issueToken;{run.Api.Token()};3600");
        run.Send("clientConnected;True");

        Assert.Equal("updateFound;4.8.0;false;false;true", await run.Expect("updateFound"));
        Assert.EndsWith(";false;false", await run.Expect("updateReady"));
    }

    [Fact]
    public async Task U6_InstallAsksForAppStateAndReportsTheCodeSigningFailure()
    {
        await using var run = await Started();
        run.Send($"issueToken;{run.Api.Token()};3600");
        run.Send("manualCheckUpdate");
        await run.Expect("updateReady");
        run.Send("installUpdate");

        // The program asks the app for its state before installing; the test never answers.
        await run.Expect("getAppState");
        // Authenticode is Windows-only, and the stand-in package is unsigned.
        Assert.Equal("updateError;signature-verification-failed", await run.Expect("updateError"));
        Assert.StartsWith("installationFailed;", await run.Expect("installationFailed"));
        // The failure type is read back from the stored pending update once the error lines have
        // arrived.
        Assert.Equal(InstallationFailureType.CodeSigningVerificationFailure, run.Storage.GetPendingUpdate()!.LastFailureType);

        // a failed pending update is dropped, so the next manual check starts afresh
        run.Send("manualCheckUpdate");
        await run.Expect("checkingUpdate");
        await run.Expect("updateReady");
    }

    [Fact]
    public async Task U7_UnauthorizedCheckAsksForANewTokenAndRetries()
    {
        await using var run = await Started();
        run.Send("logIn;not-a-token;3600");

        await run.Expect("issueNewToken");
        run.Send($"issueToken;{run.Api.Token()};3600");
        Assert.Equal("updateFound;4.8.0;false;false;true", await run.Expect("updateFound"));
        await run.Expect("updateReady");
    }

    [Fact]
    public async Task U8_DebugModeAppStateAndStop()
    {
        await using var run = await Started();
        run.Send("setDebugMode;true");
        run.Send("appState");
        run.Send("stop");

        // No line has this prefix, so Expect returns only when the pipe closes with null, which
        // shows that stop closed the replies; a timeout would fail the test instead.
        Assert.Null(await run.Expect("no such line"));
        Assert.True(await run.Logged("Service messenger stopped"));
        // The listening ends with the pipes and the checks stop, without retrying a closed pipe.
        Assert.True(await run.Logged("Periodic check stopped"));
        Assert.DoesNotContain("Error in service communication", run.Log);
        Assert.Contains("Debug mode set to: True", run.Log);
        Assert.Contains("Service acknowledged pre-update state capture", run.Log);
    }
}
