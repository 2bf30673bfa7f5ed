/*
 * Implements the OpenVPN agent. Connect writes the config, credentials and a fresh random
 * management password to fixed paths, starts the openvpn binary through ProtocolProcess, and after
 * the initialization message attaches an OpenVPNManagementClient on the config's management port.
 * Tunnel failures reach OnTunnelFailed from the Pinger started by StartMonitoring or from
 * management state notifications. Reconnect first tries a SIGUSR1 soft restart and otherwise does
 * a full disconnect and connect, using the config, OS and version saved by Connect. Disconnect
 * prefers SIGTERM over management and kills processes by name when that is unavailable or fails.
 */
using System.Security.Cryptography;
using TordeTra.Shared;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain;
using MireZa.TordeTra.Services.Proto.Domain.Models;

// ReSharper disable InconsistentNaming
namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.OpenVPN;

public class OpenVPN : IAgent, IDisposable
{
    public string Name { get; } = "openvpn";
    public string ApiName { get; } = "ovpn";
    
    private Pinger _pinger;
    /// <summary>
    /// Saved by Connect and cleared by Disconnect. Reconnect returns Retry while any of these is
    /// null, and StartMonitoring does nothing without the config.
    /// </summary>
    private OVPNConfig _currentConfig;
    private string _appVersion;
    private string _os;
    
    private readonly Logger _logger;
    
    private bool _disposed;
    
    public event Action OnTunnelFailed;
    
    private OpenVPNManagementClient? _managementClient;
    private readonly ProtocolProcess _protocolProcess;
    private readonly CertificateVerifier _certificateVerifier;
    /// <summary>
    /// Regenerated on every connect and needed by ConnectManagementClient to authenticate.
    /// </summary>
    private string _managementPassword;
    private readonly string _managementPasswordPath;
    private readonly string _credentialsPath;
    private readonly string _configPath;
    private readonly string _openVPNBinaryPath;
    private int _managementPort;

    public OpenVPN(Logger logger, ProtocolProcess protocolProcess, CertificateVerifier certificateVerifier, string managementPasswordPath, string credentialsPath, string configPath, string openVPNBinaryPath)
    {
        _logger = logger;
        _protocolProcess = protocolProcess;
        _certificateVerifier = certificateVerifier;
        _managementPasswordPath = managementPasswordPath;
        _credentialsPath = credentialsPath;
        _configPath = configPath;
        _openVPNBinaryPath = openVPNBinaryPath;
        // Only holds until the first connect, where DoConnect replaces it with
        // config.ManagementPort.
        _managementPort = 7000;
    }

    /// <summary>
    /// A config of the wrong type throws ConfigParseException before the try, so the caller sees
    /// it. SubnetConflictException is rethrown so the caller can tell it apart. Every other failure
    /// returns false.
    /// </summary>
    public async Task<bool> Connect(IVPNConfig configuration, string os, string appVersion, string gatewayUUID, CancellationToken cancellationToken)
    {
        _currentConfig = configuration as OVPNConfig ?? throw new ConfigParseException("Expected OpenVPNConfig") ;
        _os = os;
        _appVersion = appVersion;
        
        try
        {
            return await DoConnect(_currentConfig, _os, _appVersion);
        }
        catch (SubnetConflictException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.Info(e);
            return false;
        }
    }

    public async Task<bool> Disconnect()
    {
        try
        {
            StopMonitoring();
            return await DoDisconnect();
        }
        catch (Exception e)
        {
            _logger.Info(e);
            return false;
        }
        finally
        {
            // Cleared even when disconnecting throws, so a later Reconnect returns Retry instead
            // of reusing old settings.
            _currentConfig = null;
            _os = null;
            _appVersion = null;
        }
    }

    public async Task<ReconnectResult> Reconnect(CancellationToken cancellationToken)
    {
        if (_currentConfig == null || _os == null || _appVersion == null)
            return ReconnectResult.Retry;
        
        StopMonitoring();
        
        // A soft restart needs a live management link. It waits up to 30 s for a CONNECTED state,
        // and an error or false result falls through to the full reconnect.
        if (_managementClient is { IsConnected: true })
        {
            _logger.Info("OVPN: Attempting SIGUSR1 soft restart");
            try
            {
                var softRestart = await _managementClient.SoftRestartAsync(30000);
                if (softRestart)
                {
                    _logger.Info("OVPN: SIGUSR1 soft restart succeeded");
                    return ReconnectResult.Success;
                }
                else
                {
                    _logger.Info("OVPN: SIGUSR1 soft restart failed, falling back to full reconnect");
                }
            }
            catch (Exception e)
            {
                _logger.Debug("OVPN: SIGUSR1 error: " + e.Message);
            }
        }
        
        await DoDisconnect();
        var connect = await DoConnect(_currentConfig, _os, _appVersion);
        return connect ? ReconnectResult.Success : ReconnectResult.Retry;
    }

    /// <summary>
    /// The Pinger takes the config's gateway IP at construction, and its failure event routes
    /// through HandleTunnelFailed.
    /// </summary>
    public void StartMonitoring(string clientPrivateIp, string gwPrivateIp, int? metric)
    {
        if (_currentConfig == null) return;
        _logger.Info("StartMonitoring OVPN");

        _pinger = new Pinger(_logger, _currentConfig.GwPrivateIp);
        _pinger.OnTunnelFailed += HandleTunnelFailed;
        _pinger.Start(clientPrivateIp, gwPrivateIp, metric);
    }

    public void StopMonitoring()
    {
        if (_pinger == null) return;
        
        // Unsubscribing before stopping keeps a late failure from this pinger from raising
        // OnTunnelFailed.
        _pinger.OnTunnelFailed -= HandleTunnelFailed;
        _pinger.Stop();
        _pinger.Dispose();
        _pinger = null;
    }

    public async Task OnNetworkChanged()
    {
        _pinger?.TriggerImmediateCheck();
    }

    private void HandleTunnelFailed()
    {
        // The pinger is cleared before the event is raised, so a StopMonitoring triggered
        // afterwards returns early.
        _pinger?.Dispose();
        _pinger = null;
        OnTunnelFailed?.Invoke();
    }
    
    private void HandleManagementUnexpectedState()
    {
        _logger.Info("OVPN: Management detected unexpected state (EXITING/AUTH_FAILED)");
        OnTunnelFailed?.Invoke();
    }

    /// <summary>
    /// Files are written before the process starts because the arguments point at them. Any failure
    /// other than a subnet conflict is logged and returns false.
    /// </summary>
    private async Task<bool> DoConnect(OVPNConfig config, string os, string appVersion)
    {
        try
        {
            CreateManagementPasswordFile();

            _managementPort = config.ManagementPort;
            CreateCredentialsFile(config.VpnUsername, config.VpnPassword);
            CreateConfigFile(config);

            // Authenticode exists only on Windows, where the bundled binary must carry this
            // service's signer; a mismatch ends in the catch below and Connect returns false.
            if (OperatingSystem.IsWindows() && !_certificateVerifier.HaveSameCertificate(_openVPNBinaryPath))
                throw new OvpnNotSignedException(
                    $"Certificate check failed for {_openVPNBinaryPath}: {_certificateVerifier.LastVerificationDetail}");

            // The management interface listens only on loopback and is guarded by the password
            // file. With --push-peer-info, the OS and app version set as UV_ variables are sent to
            // the server.
            var arguments =
                $"--config \"{_configPath}\" --auth-user-pass \"{_credentialsPath}\" --auth-nocache " +
                $"--management 127.0.0.1 {config.ManagementPort} \"{_managementPasswordPath}\" --push-peer-info " +
                $"--setenv UV_GA_OS \"{os}\" --setenv UV_GA_VER \"{appVersion}\"";
            
            // Succeeds on "Initialization Sequence Completed", fails on AUTH_FAILED, and gives up
            // after 30 s.
            var result  = await _protocolProcess.Connect(_openVPNBinaryPath, arguments,
                "Initialization Sequence Completed", new[] { "AUTH_FAILED" },
                VPNAgents.OpenVPN, 30000);
            
            // Checked after the start attempt, whatever its result.
            if (_protocolProcess.SubnetConflict)
                throw new SubnetConflictException("VPN subnet overlaps with a local network");
            
            _logger.Debug($"VpnUsername:{LogMask.Value(config.VpnUsername)}");
            _logger.Debug($"VpnPassword:{LogMask.Value(config.VpnPassword)}");

            // Management is attached only after a successful start, and a failure to attach does
            // not fail the connect.
            if (result)
                await ConnectManagementClient();

            return result;
        }
        catch (SubnetConflictException)
        {
            throw;
        }
        catch (Exception ex)
        {
            if (ex is IOException)
                _logger.Debug(ex);
            else
                _logger.Error(ex);
            
            return false;
        }
    }

    /// <summary>
    /// Makes up to three attempts with 500 ms between them, so at most two delays. If all fail it
    /// returns normally and leaves _managementClient null, which makes Disconnect use the kill
    /// path.
    /// </summary>
    private async Task ConnectManagementClient()
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                var client = new OpenVPNManagementClient(_logger);
                await client.ConnectAsync(_managementPort, _managementPassword);
                client.OnUnexpectedState += HandleManagementUnexpectedState;

                _managementClient = client;
                _logger.Info($"OVPN: Management client connected on port {_managementPort}");
                return;
            }
            catch (Exception e)
            {
                _logger.Debug($"OVPN: Management connect attempt {attempt + 1} failed: {e.Message}");
                if (attempt < 2)
                    await Task.Delay(500);
            }
        }

        _logger.Info("OVPN: Management client failed to connect, continuing without it");
    }

    private void DisposeManagementClient()
    {
        if (_managementClient != null)
        {
            // Unsubscribing before disposal keeps late state notifications from raising
            // OnTunnelFailed.
            _managementClient.OnUnexpectedState -= HandleManagementUnexpectedState;
            _managementClient.Dispose();
            _managementClient = null;
        }
    }

    /// <summary>
    /// If openvpn is running, it sends SIGTERM through management when connected and otherwise
    /// kills it. It then waits up to 30 s for ProtocolProcess to see "process exiting". Any error
    /// along the way ends in a kill by name. The result is true on every path.
    /// </summary>
    private async Task<bool> DoDisconnect()
    {
        var error = false;
        
        var isProcessRunning = await IsProcessRunning();
        _logger.Debug("Running result " + isProcessRunning);
        if (isProcessRunning)
        {
            try
            {
                if (_managementClient != null && _managementClient.IsConnected)
                {
                    await _managementClient.SendSigterm();
                    DisposeManagementClient();
                }
                else
                {
                    DisposeManagementClient();
                    await KillTheProcessIfRuns();
                    error = false;
                }
            }
            catch (Exception e)
            {
                _logger.Debug(e);
                error = true;
            }
            
            try
            {
                await _protocolProcess.Disconnect("process exiting", 30000);

            }
            catch (Exception e)
            {
                // An ObjectDisposedException here is ignored and does not trigger the kill
                // fallback.
                if (e is not ObjectDisposedException)
                {
                    _logger.Error(e);
                    error = true;
                }
            }
            
            if (error)
            {
                DisposeManagementClient();
                await KillTheProcessIfRuns();
            }
        }
        else
        {
            DisposeManagementClient();
        }
        
        return true;
    }

    public Task<bool> KillTheProcessIfRuns()
    {
        // Kills every process named openvpn on the machine, not only one started by this agent.
        var processes = System.Diagnostics.Process.GetProcessesByName("openvpn");
        foreach (var process in processes)
            process.Kill();
        return Task.FromResult(true);
    }

    /// <summary>
    /// True as soon as one process named openvpn exists.
    /// </summary>
    public Task<bool> IsProcessRunning()
    {
        var processes = System.Diagnostics.Process.GetProcessesByName("openvpn");
        foreach (var process in processes)
        {
            _logger.Debug("ProcessIsRunning");
            return Task.FromResult(true);
        }
        _logger.Debug("ProcessIsNotRunning");
        return Task.FromResult(false);
    }

    private void CreateManagementPasswordFile()
    {
        // Sixteen characters, new for every connect, written for openvpn and kept in memory for
        // the management login.
        _managementPassword = RandomString(16);
        WriteToFile(_managementPasswordPath, _managementPassword);
    }

    private void CreateCredentialsFile(string username, string password)
    {
        // Username and password go on separate lines, the layout --auth-user-pass reads.
        WriteToFile(_credentialsPath, username + "\r\n" + password);
    }

    private void CreateConfigFile(OVPNConfig config)
    {
        WriteToFile(_configPath, config.OvpnConfigData);
    }

    private string RandomString(int length)
    {
        // 62 letters and digits. RandomNumberGenerator.GetInt32 picks each index uniformly from a
        // cryptographic source.
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var randomString = "";

        for (var i = 0; i < length; i++)
            randomString += chars[RandomNumberGenerator.GetInt32(chars.Length)];

        return randomString;
    }

    private void WriteToFile(string path, string content)
    {
        // File.CreateText replaces any earlier content, and WriteLine appends a line break.
        using var writer = File.CreateText(path);
        writer.WriteLine(content);
    }

     /// <summary>
     /// Releases only the pinger and the management client. A running openvpn process is left
     /// alone.
     /// </summary>
     public void Dispose()
    {
        if (_disposed) return;
        
        StopMonitoring();
        DisposeManagementClient();
        _disposed = true;
    }
}
