using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using MitaZo.TordeTra;
using MitaZo.TordeTra.Main.Storage;
using TordeTra.Shared;

namespace TordeTra.Tests.MitaZo;

/// <summary>The stand-in API as a process on 127.0.0.1, from a copy of its seed.</summary>
public sealed class StandInApi : IDisposable
{
    static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    public static readonly string Root = FindRoot();
    readonly Process _process;
    public string Url { get; }
    public string Dir { get; } = Directory.CreateTempSubdirectory("mitazo-api").FullName;
    public JsonNode Seed { get; }

    public StandInApi(Action<JsonNode>? change = null)
    {
        var apiDir = Path.Combine(Root, "stubs/TordeTraApi");
        Seed = JsonNode.Parse(File.ReadAllText(Path.Combine(apiDir, "seed.json")))!;
        change?.Invoke(Seed);
        File.WriteAllText(Path.Combine(Dir, "seed.json"), Seed.ToJsonString());
        foreach (var package in Seed["updates"]!["packages"]!.AsArray())
            File.Copy(Path.Combine(apiDir, "TordeTra-4.8.0.msi"), Path.Combine(Dir, (string)package!["file"]!), true);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(apiDir, $"bin/{Config}/net10.0/TordeTraApi.dll"), "--urls", Url, "--seed", Path.Combine(Dir, "seed.json") },
            RedirectStandardOutput = true
        })!;
        for (var i = 0; ; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (i < 200) { Thread.Sleep(100); }
        }
    }

    public string Token()
    {
        using var http = new HttpClient();
        var reply = http.PostAsync(Url + "/auth/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["team"] = "acme", ["username"] = "alice@acme.test", ["password"] = "alice-pass"
        })).Result.Content.ReadAsStringAsync().Result;
        return (string)JsonNode.Parse(reply)!["access_token"]!;
    }

    public void Dispose()
    {
        try { _process.Kill(true); _process.WaitForExit(); } catch (InvalidOperationException) { }
        Directory.Delete(Dir, true);
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "TordeTra.sln"))) dir = dir.Parent;
        // The services read the app version from the nearest TordeTra.exe above their folder.
        File.Copy(Path.Combine(dir.FullName, $"stubs/TordeTraApp/bin/{Config}/net10.0/TordeTra.exe"),
            Path.Combine(AppContext.BaseDirectory, "TordeTra.exe"), true);
        return dir.FullName;
    }
}

/// <summary>
/// MitaZo as the host runs it (UpdaterService with a real data protection provider and a
/// ServiceLogger) against the stand-in API; the test plays MireZa on MitaZoPipe / MireZaPipe.
/// </summary>
public sealed class MitaZoRun : IAsyncDisposable
{
    public static readonly string StorageFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TordeTra\\Updater\\memory.txt";
    public static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TordeTra", "Updater", "Downloads");

    public StandInApi Api { get; }
    public ServiceLogger Logger { get; }
    readonly string _dir = Directory.CreateTempSubdirectory("mitazo-run").FullName;
    readonly IDataProtectionProvider _protection;
    readonly NamedPipeServerStream _replies = new("MireZaPipe", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    readonly NamedPipeClientStream _commands = new(".", "MitaZoPipe", PipeDirection.Out);
    readonly Channel<string?> _lines = Channel.CreateUnbounded<string?>();
    readonly List<string> _seen = new();
    UpdaterService? _service;
    Process? _process;
    StreamWriter? _writer;

    public MitaZoRun(StandInApi api, string? trustedKey = null)
    {
        Api = api;
        Logger = new ServiceLogger("UpdaterLog_", "UpdaterLogs", _dir);
        _protection = new ServiceCollection().AddDataProtection()
            .PersistKeysToFileSystem(Directory.CreateDirectory(Path.Combine(_dir, "keys"))).Services
            .BuildServiceProvider().GetRequiredService<IDataProtectionProvider>();
        File.Delete(StorageFile);
        if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
        Environment.SetEnvironmentVariable("TORDETRA_API_URL", api.Url);
        Environment.SetEnvironmentVariable("TORDETRA_UPDATE_KEY", trustedKey ?? (string)api.Seed["updates"]!["public_key"]!);
        Environment.SetEnvironmentVariable("TORDETRA_UPDATE_KEY_ID", (string)api.Seed["updates"]!["key_id"]!);
        _ = Task.Run(ReadReplies);
    }

    /// <summary>The encrypted storage the service uses, opened with the same protector.</summary>
    public Storage Storage => new(StorageFile, Logger, _protection.CreateProtector("MireZa.TordeTra.v1"));

    public string Log => string.Concat(Directory.GetFiles(Path.Combine(_dir, "UpdaterLogs")).Select(File.ReadAllText));

    /// <summary>Starts the service and connects to its pipe, as MireZa does.</summary>
    public async Task StartAsync()
    {
        _service = new UpdaterService(_protection, Logger);
        await _service.StartAsync(CancellationToken.None);
        await ConnectAsync();
    }

    /// <summary>Starts the built MitaZo program instead (its logs: UpdaterLogs beside it).</summary>
    public async Task StartProcessAsync()
    {
        _process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MitaZo"))
        {
            WorkingDirectory = _dir, RedirectStandardOutput = true
        })!;
        _process.BeginOutputReadLine();
        await ConnectAsync();
    }

    async Task ConnectAsync()
    {
        await _commands.ConnectAsync(10000);
        _writer = new StreamWriter(_commands) { AutoFlush = true, NewLine = "\n" };
    }

    public void Send(string line) => _writer!.WriteLine(line);

    /// <summary>The next line from MitaZo that starts with the prefix (null: the pipe closed).</summary>
    public async Task<string?> Expect(string prefix, int seconds = 20)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try
        {
            while (true)
            {
                var line = await _lines.Reader.ReadAsync(timeout.Token);
                if (line == null || line.StartsWith(prefix)) return line;
                _seen.Add(line);
            }
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException($"No '{prefix}' from MitaZo; got: {string.Join(" | ", _seen)}\n{Log}");
        }
    }

    async Task ReadReplies()
    {
        await _replies.WaitForConnectionAsync();
        using var reader = new StreamReader(_replies);
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
            await _lines.Writer.WriteAsync(line);
        await _lines.Writer.WriteAsync(null);
    }

    public async ValueTask DisposeAsync()
    {
        if (_service != null) await _service.StopAsync(CancellationToken.None);
        if (_process != null)
        {
            Process.Start("kill", $"-TERM {_process.Id}").WaitForExit();
            if (!_process.WaitForExit(10000)) _process.Kill();
        }
        _commands.Dispose();
        _replies.Dispose();
        Api.Dispose();
        Directory.Delete(_dir, true);
    }
}
