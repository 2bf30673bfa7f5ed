/*
 * Provides the process harness for the updater tests. StandInApi runs the API DLL on a free
 * loopback port from an edited seed copy, and MitaZoRun runs the built program from a copied
 * layout and talks to it over two named pipes. Commands go out on MitaZoPipe through a line
 * writer, while a background task accepts MireZaPipe and pushes each reply line into an unbounded
 * channel, ending with null when the pipe closes. StartAsync must run before Send. Disposing a run
 * also disposes its StandInApi. The storage file and downloads folder are machine-wide paths that
 * are cleared before and after each run.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using MitaZo.TordeTra.Main.Storage;
using TordeTra.Shared;

namespace TordeTra.Tests.MitaZo;

/// <summary>The stand-in API as a process on 127.0.0.1, from a copy of its seed.</summary>
public sealed class StandInApi : IDisposable
{
    /// <summary>
    /// Build configuration name taken from the test output path: the parent of the framework
    /// folder, so bin/Debug/net10.0/ gives Debug.
    /// </summary>
    public static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    public static readonly string Root = FindRoot();
    readonly Process _process;
    public string Url { get; }
    /// <summary>
    /// A fresh temp folder per instance, holding the seed copy and package copies; the rule tests
    /// also put logs and storage here.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("mitazo-api").FullName;
    public JsonNode Seed { get; }

    public StandInApi(Action<JsonNode>? change = null)
    {
        var apiDir = Path.Combine(Root, "stubs/TordeTraApi");
        Seed = JsonNode.Parse(File.ReadAllText(Path.Combine(apiDir, "seed.json")))!;
        // The caller's edit runs on the parsed seed before it is written, so the API process only
        // sees the edited version, and Seed keeps that form for later reads.
        change?.Invoke(Seed);
        File.WriteAllText(Path.Combine(Dir, "seed.json"), Seed.ToJsonString());
        // Each package entry gets its own copy of the one package file under that entry's file
        // name; an existing file is overwritten.
        foreach (var package in Seed["updates"]!["packages"]!.AsArray())
            File.Copy(Path.Combine(apiDir, "TordeTra-4.8.0.msi"), Path.Combine(Dir, (string)package!["file"]!), true);

        // Port 0 lets the OS pick a free port; the listener stops at once so the API process can
        // bind that port.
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
        // Output lines are read and dropped asynchronously, so the child never blocks on a full
        // stdout pipe.
        _process.BeginOutputReadLine();
        // Polls the port every 100 ms. The exception filter stops catching after 200 tries, about
        // 20 s, so the 201st failed connect throws out of the constructor.
        for (var i = 0; ; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (i < 200) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Logs in as alice of team acme with a form post to /auth/login, blocking on .Result, and
    /// returns the access_token field.
    /// </summary>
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
        // Kill(true) also ends child processes; an InvalidOperationException from Kill or
        // WaitForExit is ignored, so the temp folder is still deleted.
        try { _process.Kill(true); _process.WaitForExit(); } catch (InvalidOperationException) { }
        Directory.Delete(Dir, true);
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "TordeTra.sln"))) dir = dir.Parent;
        return dir.FullName;
    }
}

/// <summary>
/// The built MitaZo program in the run layout (TordeTra.exe at the root, MitaZo/, service/ with
/// its logs) against the stand-in API; the test plays MireZa on MitaZoPipe / MireZaPipe.
/// </summary>
public sealed class MitaZoRun : IAsyncDisposable
{
    /// <summary>
    /// Machine-wide storage file shared by all runs; the constructor and dispose delete it, so each
    /// run starts with no stored data.
    /// </summary>
    public static readonly string StorageFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TordeTra\\Updater\\memory.txt";
    public static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TordeTra", "Updater", "Downloads");
    /// <summary>
    /// Built once per test process by MakeLayout, which wipes and rebuilds the folder; every run
    /// shares it.
    /// </summary>
    static readonly string Layout = MakeLayout();
    static readonly string Logs = Path.Combine(Layout, "service", "UpdaterLogs");

    public StandInApi Api { get; }
    readonly string _trustedKey;
    /// <summary>
    /// Server end of the reply pipe, allowing a single instance and reading only; ReadReplies waits
    /// for the program to connect to it.
    /// </summary>
    readonly NamedPipeServerStream _replies = new("MireZaPipe", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    /// <summary>
    /// Client end of the command pipe; StartAsync connects it to the pipe the program serves.
    /// </summary>
    readonly NamedPipeClientStream _commands = new(".", "MitaZoPipe", PipeDirection.Out);
    /// <summary>
    /// Reply lines in arrival order; a null item marks that the reply pipe has closed.
    /// </summary>
    readonly Channel<string?> _lines = Channel.CreateUnbounded<string?>();
    /// <summary>
    /// Lines that Expect skipped, kept only for its timeout message.
    /// </summary>
    readonly List<string> _seen = new();
    Process? _process;
    StreamWriter? _writer;

    public MitaZoRun(StandInApi api, string? trustedKey = null)
    {
        Api = api;
        // Defaults to the seed's public key; a different key can be passed, as the rule tests do
        // for their signature case.
        _trustedKey = trustedKey ?? (string)api.Seed["updates"]!["public_key"]!;
        File.Delete(StorageFile);
        if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
        if (Directory.Exists(Logs)) Directory.Delete(Logs, true);
        // Begins waiting for the program's reply connection at construction, before StartAsync;
        // the pipe itself exists from field initialisation.
        _ = Task.Run(ReadReplies);
    }

    /// <summary>The encrypted storage the service uses, opened with its key ring.</summary>
    public Storage Storage
    {
        // Each get builds a new provider with the application name and key folder given here, and
        // a new Storage whose protector uses the purpose MireZa.TordeTra.v1, so the test can read
        // what the service wrote.
        get
        {
            // the host's environment, from which its data protection takes the application name
            var protection = new ServiceCollection()
                .AddSingleton<IHostEnvironment>(new HostingEnvironment { ApplicationName = "MitaZo", ContentRootPath = Path.Combine(Layout, "MitaZo") })
                .AddDataProtection()
                .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(Layout, "home/.aspnet/DataProtection-Keys"))).Services
                .BuildServiceProvider().GetRequiredService<IDataProtectionProvider>();
            // The test's own logger writes under the layout's home folder, away from the
            // service/UpdaterLogs folder that Log reads.
            var logger = new ServiceLogger("Test_", "logs", Path.Combine(Layout, "home"));
            return new Storage(StorageFile, logger, protection.CreateProtector("MireZa.TordeTra.v1"));
        }
    }

    /// <summary>
    /// Concatenates every file in the updater log folder on each access; it is empty until that
    /// folder exists.
    /// </summary>
    public string Log => Directory.Exists(Logs) ? string.Concat(Directory.GetFiles(Logs).Select(File.ReadAllText)) : "";

    /// <summary>Waits until MitaZo's log holds the text.</summary>
    public async Task<bool> Logged(string text)
    {
        // Polls every 100 ms for about 10 s at most, then returns the final check instead of
        // throwing, so callers assert on the result.
        for (var i = 0; i < 100 && !Log.Contains(text); i++) await Task.Delay(100);
        return Log.Contains(text);
    }

    /// <summary>Starts MitaZo as the README does and connects to its pipe, as MireZa does.</summary>
    public async Task StartAsync()
    {
        _process = Launch();
        // Waits up to 10 s for the program's command pipe; Send depends on the writer set here.
        await _commands.ConnectAsync(10000);
        // AutoFlush sends each command as soon as it is written, and '\n' ends lines on every
        // platform.
        _writer = new StreamWriter(_commands) { AutoFlush = true, NewLine = "\n" };
    }

    /// <summary>The MitaZo process as the README starts it; env adds to its environment.</summary>
    public Process Launch(string env = "")
    {
        var dir = Path.Combine(Layout, "MitaZo");
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(dir, "MitaZo.dll") }, WorkingDirectory = dir, RedirectStandardOutput = true };
        start.Environment["HOME"] = Path.Combine(Layout, "home");
        start.Environment["TORDETRA_API_URL"] = Api.Url;
        start.Environment["TORDETRA_UPDATE_KEY"] = _trustedKey;
        start.Environment["TORDETRA_UPDATE_KEY_ID"] = (string)Api.Seed["updates"]!["key_id"]!;
        // Only a single NAME=value pair is applied. An empty string matches no pattern and adds
        // nothing, and a value that contains '=' splits into three parts and is ignored.
        if (env.Split('=') is [var name, var value]) start.Environment[name] = value;
        var process = Process.Start(start)!;
        // Stdout is drained and dropped so the program never blocks writing to it; Launch alone
        // connects no pipes.
        process.BeginOutputReadLine();
        return process;
    }

    /// <summary>
    /// Throws if StartAsync has not set the writer.
    /// </summary>
    public void Send(string line) => _writer!.WriteLine(line);

    /// <summary>The next line from MitaZo that starts with the prefix (null: the pipe closed).</summary>
    public async Task<string?> Expect(string prefix, int seconds = 20)
    {
        // A single deadline covers the whole search, not each line.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try
        {
            while (true)
            {
                var line = await _lines.Reader.ReadAsync(timeout.Token);
                // A null means the reply pipe closed and is returned whatever the prefix; nothing
                // is written after it, so a later call waits until its deadline.
                if (line == null || line.StartsWith(prefix)) return line;
                // Lines that do not match are consumed for good, so a later Expect cannot see
                // them.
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
        // Blocks until the program connects, then forwards lines until the program closes its end.
        await _replies.WaitForConnectionAsync();
        using var reader = new StreamReader(_replies);
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
            await _lines.Writer.WriteAsync(line);
        // Marks end of stream for Expect.
        await _lines.Writer.WriteAsync(null);
    }

    public async ValueTask DisposeAsync()
    {
        if (_process != null)
        {
            // Stopped as a service is; the pipes are closed once the checks have stopped, and only
            // the crash reporter's flush is left then.
            Process.Start("kill", $"-TERM {_process.Id}")!.WaitForExit();
            await Logged("Periodic check stopped");
            // The hard kill follows whether or not the stop line appeared.
            _process.Kill();
            _process.WaitForExit();
        }
        // A StandInApi handed to a run is owned by it and disposed here; disposing it again would
        // try to delete its folder a second time.
        _commands.Dispose();
        _replies.Dispose();
        Api.Dispose();
        File.Delete(StorageFile);
        if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
    }

    static string MakeLayout()
    {
        // Fixed temp path, wiped and rebuilt once per test process; each build output file keeps
        // its relative path under MitaZo/.
        var layout = Path.Combine(Path.GetTempPath(), "mitazo-layout");
        if (Directory.Exists(layout)) Directory.Delete(layout, true);
        var bin = Path.Combine(StandInApi.Root, $"MitaZo.TordeTra/bin/{StandInApi.Config}/net10.0");
        foreach (var file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(layout, "MitaZo", Path.GetRelativePath(bin, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        Directory.CreateDirectory(Path.Combine(layout, "service"));
        // MitaZo's HOME, where its data protection keeps the key ring the test reads storage with.
        Directory.CreateDirectory(Path.Combine(layout, "home"));
        // The app executable is copied from its own build output to the layout root, beside
        // MitaZo/.
        File.Copy(Path.Combine(StandInApi.Root, $"stubs/TordeTraApp/bin/{StandInApi.Config}/net10.0/TordeTra.exe"), Path.Combine(layout, "TordeTra.exe"));
        return layout;
    }
}
