using System.Diagnostics;
using System.Text.Json.Nodes;
using TordeTra.Tests.MireZa;

namespace TordeTra.Tests.Relay;

/// <summary>
/// Both services in one run layout (TordeTra.exe at run/, MireZa in run/service as in MireZaRun,
/// the built MitaZo in run/MitaZo) and one TMPDIR, so their pipe sockets meet; the test is the app.
/// </summary>
internal sealed class RelayRun : IAsyncDisposable
{
    private static readonly string UpdaterState = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TordeTra\\Updater\\memory.txt";
    private static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TordeTra", "Updater", "Downloads");
    public readonly MireZaRun Service;
    private Process? _updater;

    /// <param name="updaterFirst">MitaZo is listening before MireZa starts.</param>
    public RelayRun(StandInApi api, bool updaterFirst = false)
    {
        File.Delete(UpdaterState);
        if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
        Service = new MireZaRun(api, playUpdater: false, beforeStart: dir =>
        {
            MireZaRun.CopyDirectory(Built.Output("MitaZo.TordeTra"), Path.Combine(dir, "run", "MitaZo"));
            if (!updaterFirst) return;
            StartUpdater(api, dir);
            for (var i = 0; i < 100 && !File.Exists(Path.Combine(dir, "CoreFxPipe_MitaZoPipe")); i++) Thread.Sleep(100);
        });
        if (!updaterFirst) StartUpdater(api, Service.Dir);
    }

    /// <summary>MitaZo as the README starts it: the stand-in's update key trusted, msiexec from stubs/bin.</summary>
    private void StartUpdater(StandInApi api, string dir)
    {
        var updates = JsonNode.Parse(File.ReadAllText(Path.Combine(Built.Output("stubs/TordeTraApi"), "seed.json")))!["updates"]!;
        var mitaZo = Path.Combine(dir, "run", "MitaZo");
        _updater = Built.Start(Path.Combine(mitaZo, "MitaZo.dll"), "", new()
        {
            ["TMPDIR"] = dir, ["HOME"] = Path.Combine(dir, "home"), ["TORDETRA_API_URL"] = api.Url,
            ["TORDETRA_UPDATE_KEY"] = (string)updates["public_key"]!, ["TORDETRA_UPDATE_KEY_ID"] = (string)updates["key_id"]!,
            ["PATH"] = Path.Combine(Built.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH")
        }, mitaZo);
    }

    public string UpdaterLog()
    {
        var logs = Path.Combine(Service.ServiceDir, "UpdaterLogs");
        return !Directory.Exists(logs) ? "" : string.Concat(Directory.GetFiles(logs).Select(f =>
        {
            using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }));
    }

    public async Task WaitForUpdaterLog(string text)
    {
        for (var i = 0; i < 200 && !UpdaterLog().Contains(text); i++) await Task.Delay(100);
        Assert.True(UpdaterLog().Contains(text), $"MitaZo's log lacks {text}:\n{UpdaterLog()}\n{Service.Log()}");
    }

    public async ValueTask DisposeAsync()
    {
        if (_updater != null)
        {
            Process.Start("kill", ["-TERM", _updater.Id.ToString()]).WaitForExit();
            // the crash reporter's flush may hold the exit
            if (!_updater.WaitForExit(5000)) _updater.Kill(true);
            await _updater.WaitForExitAsync();
        }
        await Service.DisposeAsync();
        File.Delete(UpdaterState);
        if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
    }
}
