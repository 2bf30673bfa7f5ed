using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace TordeTra.Tests.MireZa;

/// <summary>Where the built programs are: walks up to TordeTra.sln, same configuration as the tests.</summary>
internal static class Built
{
    public static readonly string Root = FindRoot();
    public static readonly string Config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
    public static string Output(string project) => Path.Combine(Root, project, "bin", Config, "net10.0");

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "TordeTra.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static Process Start(string dll, string args, Dictionary<string, string> env, string workDir)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
            { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (k, v) in env) psi.Environment[k] = v;
        var process = Process.Start(psi)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
}

/// <summary>The stand-in API (stubs/TordeTraApi) as a process on a free 127.0.0.1 port, one per test class.</summary>
public sealed class StandInApi : IDisposable
{
    public readonly string Url;
    private readonly Process _process;
    private readonly HttpClient _http = new();

    public StandInApi() : this("") { }

    /// <summary>With more arguments for the stand-in (e.g. --seed, --gateway-state).</summary>
    internal StandInApi(string args)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        var dir = Built.Output("stubs/TordeTraApi");
        _process = Built.Start(Path.Combine(dir, "TordeTraApi.dll"), $"--urls {Url} {args}", new(), dir);
        for (var i = 0; i < 100; i++)
        {
            try { _http.GetAsync(Url + "/admin/push").Result.EnsureSuccessStatusCode(); return; }
            catch (Exception) { Thread.Sleep(100); }
        }
        throw new Exception("stand-in API did not start");
    }

    /// <summary>Signs in as the desktop app does: access, refresh, team, user uuid, expires_in.</summary>
    public async Task<string[]> Login(string user, string password)
    {
        var reply = await Post("/auth/login", new() { ["team"] = "acme", ["username"] = user, ["password"] = password });
        return [(string)reply["access_token"]!, (string)reply["refresh_token"]!, "acme", (string)reply["user_uuid"]!, (string)reply["expires_in"]!];
    }

    public async Task<JsonNode> Post(string path, Dictionary<string, string> form)
    {
        var response = await _http.PostAsync(Url + path, new FormUrlEncodedContent(form));
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    public async Task Push(string action, string body = "", string gateway = "", string device = "", string user = "")
    {
        var payload = new JsonObject
        {
            ["data"] = new JsonObject { ["action"] = action, ["gateway_id"] = gateway, ["device_id"] = device, ["user_id"] = user },
            ["notification"] = new JsonObject { ["title"] = "admin", ["body"] = body }
        };
        (await _http.PostAsync(Url + "/admin/push", new StringContent(payload.ToJsonString()))).EnsureSuccessStatusCode();
    }

    /// <summary>Waits until this many push channels are open for the user.</summary>
    public async Task<JsonNode> Get(string path) => JsonNode.Parse(await _http.GetStringAsync(Url + path))!;

    public async Task WaitForPushChannels(string userUuid, int count)
    {
        for (var i = 0; i < 100; i++)
        {
            var connected = JsonNode.Parse(await _http.GetStringAsync(Url + "/admin/push"))!["connected"]!.AsArray();
            if (connected.Count(u => (string?)u == userUuid) == count) return;
            await Task.Delay(100);
        }
        throw new TimeoutException($"push channels for {userUuid} never became {count}");
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }
}

/// <summary>
/// MireZa in the run layout (a copy of its build under run/service, TordeTra.exe at run/), as a
/// process with its own TMPDIR, so its fixed pipe names are sockets in a folder of this test's own.
/// The test holds the app's reply pipe and the updater's pipe, and writes to the service pipe.
/// </summary>
public sealed class MireZaRun : IAsyncDisposable
{
    /// <summary>MireZa keeps its state here (CommonApplicationData on Linux is /usr/share).</summary>
    private static readonly string StoragePath = "/usr/share\\TordeTra\\Service\\memory.txt";

    public readonly string Dir;
    public readonly Lines App, Updater;
    public string ServiceDir => Path.Combine(Dir, "run", "service");
    public string Pipe(string name) => Path.Combine(Dir, "CoreFxPipe_" + name);
    public readonly Process Process;
    private NamedPipeClientStream? _toService, _asUpdater;
    private StreamWriter? _writer;

    /// <summary>
    /// Given a former run's Dir, this run is that service started again: same place (its data is
    /// protected per place), with the state it stored (tokens, connection). With playUpdater false
    /// the updater's pipe is left to a real MitaZo; beforeStart gets Dir. env adds to the service's
    /// environment (e.g. PATH and GW_STATE for the rasdial stand-in).
    /// </summary>
    public MireZaRun(StandInApi api, string? formerDir = null, bool playUpdater = true, Action<string>? beforeStart = null,
        Dictionary<string, string>? env = null)
    {
        Dir = formerDir ?? Path.Combine(Path.GetTempPath(), "mireza-test-" + Guid.NewGuid().ToString("N")[..8]);
        if (formerDir == null)
            File.Delete(StoragePath);
        CopyDirectory(Built.Output("MireZa.TordeTra"), ServiceDir);
        File.Copy(Path.Combine(Built.Output("stubs/TordeTraApp"), "TordeTra.exe"), Path.Combine(Dir, "run", "TordeTra.exe"));
        App = new Lines(Pipe("TordeTraAppPipe"));
        Updater = playUpdater ? new Lines(Pipe("MitaZoPipe")) : null!;
        beforeStart?.Invoke(Dir);
        Process = Built.Start(Path.Combine(ServiceDir, "MireZa.dll"), "",
            new(env ?? new()) { ["TORDETRA_API_URL"] = api.Url, ["TMPDIR"] = Dir }, ServiceDir);
    }

    public async Task WaitForPipes()
    {
        for (var i = 0; i < 100 && !(File.Exists(Pipe("TordeTraPipe")) && File.Exists(Pipe("MireZaPipe"))); i++)
            await Task.Delay(100);
    }

    /// <summary>Opens the session as the app does: connect, then handshake with the reply pipe's name.</summary>
    public async Task Connect(string replyPipe = "TordeTraAppPipe")
    {
        await WaitForPipes();
        _toService = new NamedPipeClientStream(".", Pipe("TordeTraPipe"), PipeDirection.Out);
        await _toService.ConnectAsync(10000);
        _writer = new StreamWriter(_toService) { AutoFlush = true, NewLine = "\n" };
        Send("handshake;" + replyPipe);
    }

    public void Send(params string[] parts) => _writer!.WriteLine(string.Join(";", parts));

    /// <summary>authorization as the app sends it; returns the device UUID from the reply.</summary>
    public async Task<string> Authorize(string sid = "S-1-5-21-1-2-3-1001", string clientId = "client1")
    {
        Send("authorization", clientId, "4.7.0", "Local", sid);
        return (await App.Expect("connectionStatusVerification;"))[3];
    }

    /// <summary>
    /// A signed-in session: connect, authorization, the app's own login, loginCompleted; waits for the
    /// updater's logIn and the push channel. Returns the device UUID and the tokens given.
    /// </summary>
    public async Task<(string Device, string[] Tokens)> SignIn(StandInApi api, string user = "bob@acme.test", string password = "bob-pass")
    {
        await Connect();
        await Updater.Expect("clientConnected;True");
        var device = await Authorize();
        var tokens = await api.Login(user, password);
        Send(["loginCompleted", .. tokens]);
        await Updater.Expect($"logIn;{tokens[0]};{tokens[4]}");
        await api.WaitForPushChannels(tokens[3], 1);
        return (device, tokens);
    }

    public void CloseSession() => _toService!.Dispose();

    /// <summary>Writes a line to the service's updater pipe, as MitaZo does.</summary>
    public async Task SendAsUpdater(string line)
    {
        if (_asUpdater == null)
        {
            _asUpdater = new NamedPipeClientStream(".", Pipe("MireZaPipe"), PipeDirection.Out);
            await _asUpdater.ConnectAsync(10000);
        }
        await _asUpdater.WriteAsync(System.Text.Encoding.UTF8.GetBytes(line + "\n"));
    }

    public string Log() =>
        string.Join("\n", Directory.GetFiles(Path.Combine(ServiceDir, "ServiceLogs")).Select(f =>
        {
            using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }));

    /// <summary>Waits until the log holds the text this many times.</summary>
    public async Task WaitForLog(string text, int count = 1)
    {
        for (var i = 0; i < 100 && Log().Split(text).Length - 1 < count; i++) await Task.Delay(100);
    }

    public async ValueTask DisposeAsync()
    {
        if (!Process.HasExited) Process.Kill(true);
        await Process.WaitForExitAsync();
        _toService?.Dispose();
        _asUpdater?.Dispose();
        App.Dispose();
        Updater?.Dispose();
        Directory.Delete(Dir, true);
    }

    internal static void CopyDirectory(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            if (!file.Contains("ServiceLogs") && !file.Contains("/env"))
                File.Copy(file, file.Replace(from, to));
    }
}

/// <summary>A pipe the service writes lines to (the app's reply pipe, the updater's pipe), read into a queue.</summary>
public sealed class Lines : IDisposable
{
    private readonly NamedPipeServerStream _server;
    private readonly Channel<string> _lines = Channel.CreateUnbounded<string>();

    public Lines(string path)
    {
        _server = new NamedPipeServerStream(path, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _ = Task.Run(async () =>
        {
            try
            {
                await _server.WaitForConnectionAsync();
                using var reader = new StreamReader(_server);
                while (await reader.ReadLineAsync() is { } line)
                    if (line != "ping")
                        _lines.Writer.TryWrite(line);
            }
            catch (Exception) { }
        });
    }

    public bool IsConnected => _server.IsConnected;

    /// <summary>Skips lines until one starts with the prefix; returns it split on ';'.</summary>
    public async Task<string[]> Until(string prefix, int timeoutMs = 20000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            while (true)
                if (await _lines.Reader.ReadAsync(cts.Token) is var line && line.StartsWith(prefix))
                    return line.Split(';');
        }
        catch (OperationCanceledException) { throw new TimeoutException($"no line {prefix}"); }
    }

    /// <summary>The next line; it must start with the prefix. Returns it split on ';'.</summary>
    public async Task<string[]> Expect(string prefix, int timeoutMs = 20000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        string line;
        try { line = await _lines.Reader.ReadAsync(cts.Token); }
        catch (OperationCanceledException) { throw new TimeoutException($"no line (expected {prefix})"); }
        Assert.StartsWith(prefix, line);
        return line.Split(';');
    }

    public void Dispose() => _server.Dispose();
}
