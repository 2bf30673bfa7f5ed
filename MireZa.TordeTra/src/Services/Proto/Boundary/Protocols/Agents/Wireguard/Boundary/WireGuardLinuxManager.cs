/*
 * Brings a WireGuard tunnel up and down on Linux by running the wg-quick, wg and ip command-line
 * tools as child processes, and reads transfer counters from `wg show ... dump`. StartTunnel
 * records the config path and the interface name (the config file stem), and StopTunnel,
 * CleanupExistingTunnel, IsInterfaceUp and GetStatistics all act on those values, so a non-default
 * interface is only reached after a start. RunCommand is the asynchronous runner that logs output
 * and enforces the shared timeout. RunForOutput and IsInterfaceUp block synchronously on the same
 * timeout.
 */
using System.Diagnostics;
using TordeTra.Shared;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

//Dotnet on Linux does not have a 'WireGuard' management API like Windows named pipes,
//so we use wg (stats) + wg-quick (start/stop) CLIs.
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public class WireGuardLinuxManager : IWireGuardManager, IWireguardStatistic
{
    /// <summary>
    /// Waited only between start attempts, never after the last one, so three failed attempts add
    /// at most two waits (3 s).
    /// </summary>
    private static readonly TimeSpan StartRetryDelay = TimeSpan.FromMilliseconds(1_500);
    /// <summary>
    /// Shared by all three command runners; when it expires the whole process tree is killed and
    /// the call reports failure or empty output.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

    private const int StartAttempts = 3;
    /// <summary>
    /// Used before any StartTunnel call and when the config file stem is empty.
    /// </summary>
    private const string DefaultInterfaceName = "TordeTra";

    private readonly Logger _logger;
    /// <summary>
    /// Null until the first StartTunnel; StopTunnel prefers this path over the bare interface name
    /// when the file still exists.
    /// </summary>
    private string _lastUsedConfigPath;

    // wg/wg-quick derive the interface name from the config filename stem,
    // so it is learned from the config path per start instead of being hardwired.
    private string _interfaceName = DefaultInterfaceName;

    public WireGuardLinuxManager(Logger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Sums the transfer-rx and transfer-tx columns over every dump line that has at least seven
    /// fields and two parsable counters. Example: peers with rx 100 and 250 and tx 40 and 60 give
    /// (350, 100). Returns null, not (0, 0), when there is no output, no counted line, or an
    /// exception, so callers can tell "no data" from zero traffic.
    /// </summary>
    public (ulong BytesReceived, ulong BytesSent)? GetStatistics()
    {
        try
        {
            var output = RunForOutput("wg", "show", _interfaceName, "dump");
            if (string.IsNullOrWhiteSpace(output))
                return null;

            ulong rx = 0, tx = 0;
            var hasPeer = false;

            foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
                //dump peer format: public-key, preshared-key, endpoint, allowed-ips,
                //latest-handshake, transfer-rx, transfer-tx, persistent-keepalive
                if (parts.Length < 7)
                    continue;

                // Both columns must parse or the line adds nothing; a peer whose counters are both
                // 0 still counts as found.
                if (ulong.TryParse(parts[5], out var r) && ulong.TryParse(parts[6], out var t))
                {
                    rx += r;
                    tx += t;
                    hasPeer = true;
                }
            }

            return hasPeer ? (rx, tx) : null;
        }
        catch (Exception e)
        {
            // Failures here are only logged at debug level.
            _logger.Debug("Error getting stats: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Checks the name from the latest start, or the default before any start, and only calls
    /// StopTunnel when ip link still finds it.
    /// </summary>
    public async Task CleanupExistingTunnel()
    {
        if (IsInterfaceUp())
        {
            _logger.Info("Cleaning up existing WireGuard interface " + _interfaceName);
            await StopTunnel();
        }
    }

    /// <summary>
    /// Returns false without running wg-quick when the file is missing or its mode cannot be set to
    /// owner read/write only (0600); otherwise it tries `wg-quick up` up to StartAttempts times.
    /// </summary>
    public async Task<bool> StartTunnel(string configPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(configPath))
        {
            _logger.Error(new FileNotFoundException("Config file not found", configPath));
            return false;
        }

        // the (permanent) config embeds PrivateKey - lock it down before bringing
        // the tunnel up; the key never touches the command line
        _interfaceName = Path.GetFileNameWithoutExtension(configPath) is { Length: > 0 } name
            ? name
            : DefaultInterfaceName;
        // Kept so StopTunnel can hand wg-quick the same file that started the tunnel.
        _lastUsedConfigPath = configPath;

        _logger.Info($"Starting WireGuard tunnel {_interfaceName} using config: {configPath}");

        try
        {
            File.SetUnixFileMode(configPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception e)
        {
            //never run with the key world-readable - an unrestricted config is a hard failure
            _logger.Error(new Exception($"Failed to restrict permissions on {configPath}: {e.Message}"));
            return false;
        }

        // Example with every attempt failing: cleanup, up, wait 1.5 s, cleanup, up, wait 1.5 s,
        // cleanup, up, then false.
        for (var attempt = 1; attempt <= StartAttempts; attempt++)
        {
            // Removes any interface of the same name left by an earlier run or a half-finished
            // attempt before bringing it up again.
            await CleanupExistingTunnel();

            var started = await RunCommand("wg-quick", "up", configPath);
            if (started)
            {
                _logger.Info($"WireGuard tunnel {_interfaceName} started");
                return true;
            }

            _logger.Info($"Failed to start WireGuard tunnel {_interfaceName} (attempt {attempt}/{StartAttempts})");

            // The token only affects this wait; cancelling it makes Task.Delay throw out of
            // StartTunnel instead of returning false.
            if (attempt < StartAttempts)
                await Task.Delay(StartRetryDelay, cancellationToken);
        }

        return false;
    }

    public Task<bool> UpdateAllowedIps(string serverPublicKeyBase64, string[] allowedIpsCidrs)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Success is judged by whether the link is gone, not by wg-quick's exit code; if the link
    /// survives `wg-quick down`, it falls back to `ip link delete`.
    /// </summary>
    public async Task<bool> StopTunnel()
    {
        _logger.Info("Stopping WireGuard tunnel " + _interfaceName);

        var downTarget = _lastUsedConfigPath is not null && File.Exists(_lastUsedConfigPath)
            ? _lastUsedConfigPath
            : _interfaceName;

        var stopped = await RunCommand("wg-quick", "down", downTarget);

        // Returns true as soon as the link is gone, even when wg-quick itself reported a failure.
        if (!IsInterfaceUp())
            return true;

        _logger.Info($"Interface {_interfaceName} still up after wg-quick down, deleting the link");

        var removed = await RunCommand("ip", "link", "delete", _interfaceName);
        // True only when the delete command succeeds and the link is no longer found afterwards.
        return removed && !IsInterfaceUp();
    }

    /// <summary>
    /// True only when the process starts, exits within CommandTimeout and returns exit code 0;
    /// stderr is logged on a nonzero exit, stdout goes to WgOutput on success, and any exception
    /// yields false.
    /// </summary>
    private async Task<bool> RunCommand(string fileName, params string[] arguments)
    {
        try
        {
            using var process = Process.Start(CommandInfo(fileName, arguments));
            if (process is null)
            {
                _logger.Error(new Exception($"Failed to start {fileName}"));
                return false;
            }

            //read both streams as they arrive so the pipes can't fill up and block
            var stdOut = process.StandardOutput.ReadToEndAsync();
            // Both reads are started before waiting on the process.
            var stdErr = process.StandardError.ReadToEndAsync();

            using var cts = new CancellationTokenSource(CommandTimeout);
            try
            {
                // The token cancels only the wait, not the process, so the timeout path has to
                // kill it explicitly.
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                _logger.Info($"Command timed out after {CommandTimeout.TotalSeconds}s: {fileName} {string.Join(' ', arguments)}");
                Kill(process);
                // Awaits the reader tasks after the kill so their outcome is observed; any error
                // is only debug-logged.
                await Drain(stdOut, stdErr);
                return false;
            }

            if (process.ExitCode != 0)
            {
                _logger.Info($"CMD Error '{fileName} {string.Join(' ', arguments)}': {await stdErr}");
                return false;
            }

            //wg-quick prints its own banner on stdout - route it to the
            //log sink and drop empty output
            var outMsg = await stdOut;
            if (outMsg.Length > 0)
                _logger.WgOutput(outMsg.TrimEnd());

            return true;
        }
        catch (Exception e)
        {
            _logger.Error(new Exception($"Failed to execute {fileName}: {e.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Returns stdout, or an empty string when the process fails to start, runs past the timeout or
    /// throws; GetStatistics treats the empty string as "no data".
    /// </summary>
    private string RunForOutput(string fileName, params string[] arguments)
    {
        try
        {
            using var process = Process.Start(CommandInfo(fileName, arguments));
            if (process is null)
                return string.Empty;

            var stdOut = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit((int)CommandTimeout.TotalMilliseconds))
            {
                Kill(process);
                return string.Empty;
            }

            return stdOut;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Reports whether `ip link show` finds the interface (exit code 0), whatever its
    /// administrative state; a failed start, a timeout or an exception all count as not up.
    /// </summary>
    private bool IsInterfaceUp()
    {
        try
        {
            using var process = Process.Start(CommandInfo("ip", "link", "show", _interfaceName));
            if (process is null)
                return false;

            if (!process.WaitForExit((int)CommandTimeout.TotalMilliseconds))
            {
                Kill(process);
                return false;
            }

            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// ArgumentList passes each argument as a separate element and UseShellExecute is false, so a
    /// config path containing spaces reaches the tool as one argument.
    /// </summary>
    private static ProcessStartInfo CommandInfo(string fileName, params string[] arguments)
    {
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);

        return info;
    }

    /// <summary>
    /// Errors such as the process having already exited are only debug-logged.
    /// </summary>
    private void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception e)
        {
            _logger.Debug(e);
        }
    }

    private async Task Drain(Task<string> stdOut, Task<string> stdErr)
    {
        try
        {
            await Task.WhenAll(stdOut, stdErr);
        }
        catch (Exception e)
        {
            _logger.Debug(e);
        }
    }
}
