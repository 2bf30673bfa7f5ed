/*
 * Calls DevicePostureLinux and PeriodicCheck directly, with no service process, and checks their
 * results against this machine's /etc/os-release, kernel release, files and running processes. A
 * sleep process started by the test is the running process that the process, torrent and antivirus
 * checks should find, next to names that are not running. PeriodicCheck is checked for which rules
 * it hands on, on the first pass and on later ones, and for how CompareLists judges two result
 * lists the same.
 */
using System.Diagnostics;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Client.Domain;
using MireZa.TordeTra.Services.Client.Domain.Models;
using TordeTra.Shared;

namespace TordeTra.Tests.MireZa;

/// <summary>The Linux posture rules (DevicePostureLinux) and PeriodicCheck, on this machine's files and processes.</summary>
public class PostureRuleTests
{
    /// <summary>
    /// Logs with the T_ prefix under the temp directory, shared by every test of the class.
    /// </summary>
    private static readonly Logger Log = new ServiceLogger("T_", "logs", Path.GetTempPath());
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own checker
    /// and the lock-screen account set by one test does not reach another.
    /// </summary>
    private readonly DevicePostureLinux _linux = new(Log, new InternetConnection(Log, "http://127.0.0.1:9"), new CmdClient(Log), new DeviceIdentifierGetter(Log));

    /// <summary>
    /// Builds a Rule from a uuid, its periodic flag and the details it asks for.
    /// </summary>
    private static Rule Rule(string uuid, bool periodic, RuleDetail detail) => new() { Uuid = uuid, RunPeriodically = periodic, Rules = detail };

    [Fact]
    public async Task EachLinuxRuleKindReportsWhatTheDeviceHas()
    {
        // sleep 30 keeps a process named sleep running through the checks, and the finally kills
        // it.
        using var sleep = Process.Start("sleep", "30");
        try
        {
            // Sets the account that the lock-screen check reads. With root it reports true here,
            // while the next test sets an account that does not exist.
            _linux.UpdateLockScreenStatus("root", "");
            var all = new RuleDetail
            {
                OsVersion = true, AppVersion = true, Antivirus = true, DiskEncryptionEnabled = true, FirewallEnabled = true,
                LockScreenEnabled = true,
                FileLocation = [new() { Uuid = "f1", Path = "/etc/os-release" }, new() { Uuid = "f2", Path = "/etc/no-such-file" }],
                RunningProcess = [new() { Uuid = "p1", Name = "sleep" }, new() { Uuid = "p2", Name = "no-such-process" }],
                RunningService = [new() { Uuid = "s1", Name = "no-such-service" }, new() { Uuid = "s2", Name = "bad name;" }]
            };
            // r2 asks for nothing. The "4.7.0" passed in comes back as AppVersion.
            var results = await _linux.GetDevicePostureCheck([Rule("r1", true, all), Rule("r2", true, new RuleDetail())], true, "4.7.0", "");

            var r = results[0];
            Assert.Equal("r1", r.Uuid);
            Assert.Equal("4.7.0", r.AppVersion);
            // Edition must start with the NAME value of os-release with its quotes removed:
            // NAME="Debian GNU/Linux" gives Debian GNU/Linux.
            Assert.StartsWith(File.ReadLines("/etc/os-release").First(l => l.StartsWith("NAME=")).Split('=')[1].Trim('"'), r.OsVersion!.Edition);
            Assert.Equal(File.ReadAllText("/proc/sys/kernel/osrelease").Trim(), r.OsVersion.BuildNumber);
            Assert.True(r.LockScreenEnabled);
            // Antivirus and disk encryption depend on the machine, so only their presence is
            // checked.
            Assert.NotNull(r.Antivirus);
            Assert.NotNull(r.DiskEncryptionEnabled);
            // The test's own network namespace has no firewall rules, only iptables' policies.
            Assert.False(r.FirewallEnabled);
            // Each custom check keeps the order and uuid of its rule. s2's name holds a ';', and
            // it is reported false like a missing service rather than failing the rule.
            Assert.Equal(["f1:True", "f2:False"], r.FileLocation!.Select(c => $"{c.Uuid}:{c.Result}"));
            Assert.Equal(["p1:True", "p2:False"], r.RunningProcess!.Select(c => $"{c.Uuid}:{c.Result}"));
            Assert.Equal(["s1:False", "s2:False"], r.RunningService!.Select(c => $"{c.Uuid}:{c.Result}"));

            // A rule that asks for nothing reports nothing.
            Assert.True(results[1].AppVersion == null && results[1].OsVersion == null && results[1].FileLocation == null && results[1].LockScreenEnabled == null);

            // The inventory names each antivirus of the API's list whose process runs.
            var inventory = await _linux.GetPosture("d1", "4.7.0", "root", "", [new() { AntivirusName = "Sleepy", ProcessName = "sleep" }, new() { AntivirusName = "ClamAV", ProcessName = "clamd" }]);
            // Only Sleepy is listed because clamd is not running. OsSpec is JSON text, so it is
            // matched as a substring.
            Assert.Contains("\"antivirus\":[{\"name\":\"Sleepy\",\"status\":null}]", inventory.OsSpec);

            // The torrent check: one result per client, in order, true while it runs.
            Assert.Equal(["t1:False", "t2:True"],
                _linux.GetTorrents([new() { Uuid = "t1", Name = "qbittorrent" }, new() { Uuid = "t2", Name = "sleep" }]).Select(c => $"{c.Uuid}:{c.Result}"));
        }
        finally
        {
            // Killed even when an assertion failed, so the sleep process does not outlive the
            // test.
            sleep.Kill();
        }
    }

    [Fact]
    public async Task LockScreenIsOffForAnAccountWithoutPassword()
    {
        // An account that does not exist has no password, so the check reports the lock screen
        // off.
        _linux.UpdateLockScreenStatus("no-such-user", "");
        var results = await _linux.GetDevicePostureCheck([Rule("r1", true, new RuleDetail { LockScreenEnabled = true })], true, "4.7.0", "");
        Assert.False(results[0].LockScreenEnabled);
    }

    [Fact]
    public async Task RulesNotRunPeriodicallyAreCheckedOnlyTheFirstTime()
    {
        var check = new PeriodicCheck(_linux, Log);
        var files = new RuleDetail { FileLocation = [new() { Uuid = "f1", Path = "/etc/passwd" }] };
        var requirements = new DeviceRequirements
        {
            DevicePostureCheck = [Rule("once", false, files), Rule("always", true, files)],
            Torrents = []
        };
        // true marks the first pass, which returns every rule. On the later pass a rule with
        // RunPeriodically false becomes null at its own index, so positions still line up with the
        // requirements, and Torrents becomes null.
        var first = await check.GetPostureToCheck(requirements, true);
        var later = await check.GetPostureToCheck(requirements, false);
        Assert.Equal(["once", "always"], first.DevicePostureCheck!.Select(r => r.Uuid));
        Assert.Null(later.DevicePostureCheck![0]);
        Assert.Equal("always", later.DevicePostureCheck[1].Uuid);
        Assert.Null(later.Torrents);
    }

    [Fact]
    public void ResultListsAreTheSameOnlyWhenEachResultIsInOrderAndUnchanged()
    {
        var check = new PeriodicCheck(_linux, Log);
        // Builds a result that differs from another only in its uuid, its file result and its
        // build number.
        RuleResult Result(string uuid, bool file, string build = "6.1") => new()
        {
            Uuid = uuid, AppVersion = "4.7.0", FileLocation = [new CustomResult(file, "f1")],
            OsVersion = new() { Edition = "Debian", BuildNumber = build }
        };
        // A pair counts as the same only with equal contents in the same order and the same
        // length. A changed file result, a changed build, a swapped order or an extra item each
        // make the pair differ, and two null lists count as different too.
        Assert.True(check.CompareLists([Result("a", true), Result("b", false)], [Result("a", true), Result("b", false)]));
        Assert.False(check.CompareLists([Result("a", true)], [Result("a", false)]));
        Assert.False(check.CompareLists([Result("a", true)], [Result("a", true, "6.2")]));
        Assert.False(check.CompareLists([Result("a", true), Result("b", false)], [Result("b", false), Result("a", true)]));
        Assert.False(check.CompareLists([Result("a", true)], [Result("a", true), Result("b", true)]));
        Assert.False(check.CompareLists(null!, null!));
    }
}
