using System.Diagnostics;
using System.ServiceProcess;
using TordeTra.Shared;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

/// <summary>
/// The Windows tunnel service (WireGuardTunnel$&lt;name&gt;): the host program in
/// &lt;base&gt;\wireguard\amd64 runs as that service with the config path and loads tunnel.dll, which
/// drives wireguard.dll. Services are created and deleted with sc.exe and started and stopped
/// through the service control manager, each waiting for its state.
/// </summary>
public class WireGuardServiceController
{
    private const string TunnelHostExe = "wireguard-tunnel.exe";
    private const string TunnelDll = "tunnel.dll";
    private const string WireGuardDll = "wireguard.dll";
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(30);

    private readonly Logger _logger;

    public WireGuardServiceController(Logger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Throws when the config or a part of the tunnel host is missing; false when sc.exe fails.
    /// </summary>
    public async Task<bool> CreateService(string name, string confPath)
    {
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wireguard", "amd64");
        var exe = Path.Combine(folder, TunnelHostExe);
        if (!File.Exists(confPath)) throw new WireGuardConfigNotFoundException(confPath);
        if (!File.Exists(exe)) throw new WireGuardEXENotFoundException(exe);
        if (!File.Exists(Path.Combine(folder, TunnelDll))) throw new WireGuardTunnelDLLNotFoundException(TunnelDll);
        if (!File.Exists(Path.Combine(folder, WireGuardDll))) throw new WireGuardDLLNotFoundException(WireGuardDll);

        return await Sc("create", name, "binPath=", $"\"{exe}\" \"{confPath}\"", "type=", "own", "start=", "demand",
            "depend=", "Nsi/TcpIp", "DisplayName=", name);
    }

    public async Task<bool> StartService(string name, CancellationToken cancellationToken)
    {
        try
        {
            using var service = new ServiceController(name);
            if (service.Status != ServiceControllerStatus.Running)
                service.Start();
            return await WaitFor(service, ServiceControllerStatus.Running, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.Info($"Failed to start service {name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// True when the service is stopped afterwards, or does not exist.
    /// </summary>
    public async Task<bool> StopService(string name)
    {
        try
        {
            using var service = new ServiceController(name);
            if (service.Status == ServiceControllerStatus.Stopped)
                return true;
            if (service.Status != ServiceControllerStatus.StopPending)
                service.Stop();
            return await WaitFor(service, ServiceControllerStatus.Stopped, CancellationToken.None);
        }
        catch (InvalidOperationException) when (!Exists(name))
        {
            return true;
        }
        catch (Exception e)
        {
            _logger.Info($"Failed to stop service {name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// True when the service is gone afterwards.
    /// </summary>
    public async Task<bool> DeleteService(string name)
    {
        if (!Exists(name))
            return true;
        await Sc("delete", name);
        // The manager removes a deleted service once its last handle closes.
        var deadline = DateTime.UtcNow + StateTimeout;
        while (Exists(name) && DateTime.UtcNow < deadline)
            await Task.Delay(250);
        return !Exists(name);
    }

    private static bool Exists(string name)
    {
        try
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == name);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task<bool> WaitFor(ServiceController service, ServiceControllerStatus status, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + StateTimeout;
        while (DateTime.UtcNow < deadline)
        {
            service.Refresh();
            if (service.Status == status)
                return true;
            await Task.Delay(250, cancellationToken);
        }
        return false;
    }

    private async Task<bool> Sc(params string[] arguments)
    {
        try
        {
            var info = new ProcessStartInfo("sc.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var argument in arguments)
                info.ArgumentList.Add(argument);

            using var process = Process.Start(info)!;
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                _logger.Info($"sc.exe {arguments[0]} failed: {output.Trim()}");
            return process.ExitCode == 0;
        }
        catch (Exception e)
        {
            _logger.Info($"sc.exe {arguments[0]} failed: {e.Message}");
            return false;
        }
    }
}
