/*
 * Checks the update rules in two ways: through the running program with MitaZoRun, and in process
 * with a PeriodicCheck that NewCheck builds. NewCheck wires real manifest fetching, verification,
 * download and installer parts to the StandInApi and to a storage file in its folder. In-process
 * tests replace the update data source with SetUpdateDataProvider, so each cycle gets a chosen
 * error or manifest URL. They read outcomes from the updater log files in the API folder, from
 * storage and from events. GateHandler holds the production download open so that a second cycle
 * can overlap the first.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.DataProtection;
using MitaZo.TordeTra.Main;
using MitaZo.TordeTra.Main.Storage;
using MitaZo.TordeTra.Main.Storage.Models;
using MitaZo.TordeTra.Update.Boundary;
using MitaZo.TordeTra.Update.Domain;
using MitaZo.TordeTra.Update.Domain.Models;
using TordeTra.Shared;
using TordeTra.Shared.API;
using TordeTra.Shared.Boundary;
using TordeTra.Shared.Models;

namespace TordeTra.Tests.MitaZo;

/// <summary>The rules the update jobs rest on.</summary>
[Collection("Pipes")]
public class MitaZoRuleTests
{
    [Theory]
    [InlineData("checksum", "updateError;checksum-verification-failed")]
    [InlineData("signature", "updateError;unknown-error")]
    [InlineData("channel", null)]
    [InlineData("current", "noUpdate")]
    public async Task ManualCheckOutcomesReachTheAppAsItsCodes(string fault, string? expected)
    {
        // Every case edits the first package's version: 4.7.0 for the current case, 4.8.0 for all
        // others.
        var api = new StandInApi(seed => seed["updates"]!["packages"]![0]!["version"] = fault == "current" ? "4.7.0" : "4.8.0");
        // A new P-256 public key in SubjectPublicKeyInfo form, unrelated to the seed's key; only
        // the signature case trusts it.
        var otherKey = Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo());
        await using var run = new MitaZoRun(api, fault == "signature" ? otherKey : null);
        // Storage is written before the program starts, so the nightly channel is already stored
        // when it runs.
        if (fault == "channel") run.Storage.SetChannel("nightly");
        // the package no longer matches the checksum published in its manifest
        if (fault == "checksum") File.AppendAllText(Path.Combine(api.Dir, "TordeTra-4.8.0.msi"), "tampered");
        await run.StartAsync();
        run.Send("receiveDeviceUUID;0d3c6a52-8a47-4f7e-9d3e-6c1b2a4f5e60");
        run.Send("manualCheckUpdate");
        await run.Expect("checkingUpdate");

        // For the channel case, the absence of updateError within 3 s is shown by Expect timing
        // out.
        if (expected == null)
            await Assert.ThrowsAsync<TimeoutException>(() => run.Expect("updateError", 3));
        else
            Assert.Equal(expected, await run.Expect(expected.Split(';')[0]));
        // Every outcome must leave no pending update in storage.
        Assert.Null(run.Storage.GetPendingUpdate());
    }

    [Fact]
    public async Task InterruptedInstallIsRecordedAtStart()
    {
        await using var run = new MitaZoRun(new StandInApi());
        // Seeds storage before start with an install attempt time and no recorded failure; by the
        // time getDeviceUUID arrives, the record must carry the interrupted message.
        run.Storage.SetPendingUpdate(new PendingUpdate
        {
            Version = "4.8.0.20", FilePath = "/nonexistent.msi", LastInstallAttempt = DateTime.UtcNow
        });
        await run.StartAsync();
        await run.Expect("getDeviceUUID");

        Assert.Equal("Installation was interrupted", run.Storage.GetPendingUpdate()!.LastFailureMessage);
    }

    [Theory]
    [InlineData("2020-01-01T00:00:00Z", true)]
    [InlineData("2999-01-01T00:00:00Z", false)]
    public async Task ForcedUpdateInstallsOnceItsDeadlineHasPassed(string deadline, bool forced)
    {
        // 2020 has passed and 2999 has not, and the forced flag in updateFound and updateReady
        // must follow that.
        var api = new StandInApi(seed => seed["updates"]!["packages"]![0]!["forced_update_after"] = deadline);
        await using var run = await MitaZoJobTests.Started(api);
        run.Send($"issueToken;{api.Token()};3600");
        run.Send("clientConnected;true");

        // bool.ToString gives True, so ToLower makes it match the lower-case flag in the reply.
        Assert.Equal($"updateFound;4.8.0;false;{forced.ToString().ToLower()};true", await run.Expect("updateFound"));
        Assert.EndsWith($";false;{forced.ToString().ToLower()}", await run.Expect("updateReady"));
        if (forced)
        {
            // The forced install starts with no installUpdate command and still ends in
            // installationFailed.
            Assert.StartsWith("forceInstallUpdate;{", await run.Expect("forceInstallUpdate"));
            await run.Expect("installationFailed");
        }
    }

    [Fact]
    public async Task TransientFailuresBackOffAndATriggerResetsTheBackoff()
    {
        using var api = new StandInApi();
        var (check, _) = NewCheck(api);
        var error = UpdateCheckErrorType.NetworkError;
        // The closure reads error on every cycle, so changing the local between calls changes the
        // next result.
        check.SetUpdateDataProvider(_ => Task.FromResult<(UpdateApp?, UpdateCheckErrorType?)>((null, error)));

        // The first four NetworkError cycles must log 5m, 15m, 60m and 60m, so the delay grows and
        // then stays at 60m; the seven cycles give only six retry lines, ending in two 5m.
        for (var i = 0; i < 4; i++) await check.PerformFullCycleAsync(CheckTrigger.Periodic);
        error = UpdateCheckErrorType.NotFound;
        await check.PerformFullCycleAsync(CheckTrigger.Periodic);
        error = UpdateCheckErrorType.ServerError;
        await check.PerformFullCycleAsync(CheckTrigger.Periodic);
        check.ResetPeriod(CheckTrigger.Login);
        await check.PerformFullCycleAsync(CheckTrigger.Login);

        // Takes the three characters after 'retry in ', so 5m keeps a trailing space while 15m and
        // 60m fill all three.
        var retries = LogLines(api).Where(l => l.Contains("Update check retry in")).Select(l => l.Split("retry in ")[1][..3]);
        Assert.Equal(["5m ", "15m", "60m", "60m", "5m ", "5m "], retries);
    }

    [Fact]
    public async Task ManualCheckSupersedesADownloadOfAnotherRelease()
    {
        // Adds a beta 4.9.0 package beside the seed's packages; the StandInApi constructor also
        // copies the package file under its file name.
        using var api = new StandInApi(seed => seed["updates"]!["packages"]!.AsArray().Add(new JsonObject
        {
            ["channel"] = "beta", ["version"] = "4.9.0", ["full_version"] = "4.9.0.3", ["file"] = "TordeTra-4.9.0.msi"
        }));
        var gate = new GateHandler();
        var (check, _) = NewCheck(api, gate);
        var channel = "production";
        // The closure reads channel each time a cycle asks, so the periodic cycle gets production
        // and the manual one, started after the switch, gets beta.
        check.SetUpdateDataProvider(_ => Task.FromResult<(UpdateApp?, UpdateCheckErrorType?)>((Update(api, channel), null)));
        var completed = new List<string?>();
        check.OnDownloadCompleted += args => { completed.Add(args.Manifest.Channel); return Task.CompletedTask; };

        // Not awaited yet: it keeps running while GateHandler holds its production download.
        var periodic = check.PerformFullCycleAsync(CheckTrigger.Periodic);
        // Entered completes once the production request reaches the handler, so the manual cycle
        // starts while that download is held.
        await gate.Entered.Task.WaitAsync(TimeSpan.FromSeconds(20));
        channel = "beta";
        await check.PerformFullCycleAsync(CheckTrigger.Manual).WaitAsync(TimeSpan.FromSeconds(20));
        // The periodic cycle finishes only after its held download is cancelled, and the
        // completion events must then list beta alone.
        await periodic;

        Assert.Equal(["beta"], completed);
        Assert.Contains("Download cancelled due to newer update available", string.Concat(LogLines(api)));
    }

    [Theory]
    [InlineData("same", 1)]
    [InlineData("version", 2)]
    [InlineData("channel", 2)]
    [InlineData("missing", 2)]
    [InlineData("unverified", 2)]
    [InlineData("modified", 2)]
    public async Task PendingDownloadIsReusedOnlyWhileItStillMatches(string change, int downloads)
    {
        using var api = new StandInApi();
        var (check, storage) = NewCheck(api);
        check.SetUpdateDataProvider(_ => Task.FromResult<(UpdateApp?, UpdateCheckErrorType?)>((Update(api, "production"), null)));
        var manifests = 0;
        check.OnManifestReceived += _ => { manifests++; return Task.CompletedTask; };

        // The first manual cycle downloads and stores the pending update; each case then alters
        // the record or the file.
        await check.PerformFullCycleAsync(CheckTrigger.Manual);
        var pending = storage.GetPendingUpdate()!;
        switch (change)
        {
            case "version": pending.Version = "4.7.9.1"; break;
            case "channel": pending.Manifest!.Channel = "beta"; break;
            case "missing": File.Delete(pending.FilePath); break;
            case "unverified": pending.IsChecksumValid = false; break;
            case "modified": File.AppendAllText(pending.FilePath, "x"); break;
        }
        // Written back so the second cycle reads the altered record.
        storage.SetPendingUpdate(pending);
        await check.PerformFullCycleAsync(CheckTrigger.Manual);

        // manifests counts OnManifestReceived: 1 means the second cycle reused the stored
        // download, 2 means it fetched again, and in every case a package file exists afterwards.
        Assert.Equal(downloads, manifests);
        Assert.True(File.Exists(storage.GetPendingUpdate()!.FilePath));
    }

    static UpdateApp Update(StandInApi api, string channel) =>
        new() { UpdateAvailable = true, Data = new UpdateData { ManifestUrl = $"{api.Url}/updates/manifest/{channel}" } };

    static string[] LogLines(StandInApi api) =>
        Directory.GetFiles(Path.Combine(api.Dir, "UpdaterLogs")).SelectMany(File.ReadAllLines).ToArray();

    static (PeriodicCheck, Storage) NewCheck(StandInApi api, HttpMessageHandler? download = null)
    {
        // The logger and storage live in the API's temp folder, which the API's dispose removes;
        // the shared downloads folder is cleared here instead.
        var logger = new ServiceLogger("UpdaterLog_", "UpdaterLogs", api.Dir);
        // The ephemeral provider keeps its keys in memory, so this storage can be read only within
        // the test that made it.
        var storage = new Storage(Path.Combine(api.Dir, "memory.txt"), logger, new EphemeralDataProtectionProvider().CreateProtector("t"));
        if (Directory.Exists(MitaZoRun.Downloads)) Directory.Delete(MitaZoRun.Downloads, true);
        var apiBase = new APIBase(logger, api.Url, new WebApiTokenStorage(), ApplicationEnvironment.Production);
        apiBase.SetHeaderInformations("0d3c6a52-8a47-4f7e-9d3e-6c1b2a4f5e60");
        apiBase.SetAppVersion("4.7.0.12");
        var client = new WebApiUpdateClient(logger, new APIClient(apiBase, logger));
        // The seed's public key and its id are the only key the manifest verifier is given.
        var key = new ApiKey { Value = (string)api.Seed["updates"]!["public_key"]!, Identifier = (string)api.Seed["updates"]!["key_id"]! };
        var check = new PeriodicCheck(logger, new ManifestGetter(logger, client, new ManifestVerifier(logger, [key])),
            new DownloadManager(logger, new HttpClient(download ?? new HttpClientHandler())),
            new InstallerManager(logger, new ExecutionBlocker(logger), new SignatureVerifier(logger)),
            new UpdaterRepository(storage), new IntegrityVerifier(logger));
        return (check, storage);
    }

    /// <summary>Holds every production package download until it is cancelled.</summary>
    class GateHandler() : DelegatingHandler(new HttpClientHandler())
    {
        public readonly TaskCompletionSource Entered = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Only requests whose path ends in /production are held; the first one completes
            // Entered, and later ones leave it as it is.
            if (request.RequestUri!.AbsolutePath.EndsWith("/production"))
            {
                Entered.TrySetResult();
                // Waits until the token is cancelled, which throws out of SendAsync, so the
                // request is never passed on.
                await Task.Delay(Timeout.Infinite, token);
            }
            return await base.SendAsync(request, token);
        }
    }
}
