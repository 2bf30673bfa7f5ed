/*
 * Starts and stops one OpenVPN client process. Connect writes a fresh management password, the
 * credentials and the config to their files, checks the binary's certificate, then launches the
 * process through ProtocolProcess and waits for success or failure text in its output. Disconnect
 * reuses the management port and password saved by the last Connect to ask the process to exit
 * through OpenVPNManagementClient, and kills processes by name if shutdown fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TordeTra.Shared;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents;

/// <summary>
/// Raised inside Connect when the binary fails the certificate check; Connect's own catch turns it
/// into a false result.
/// </summary>
public class OvpnNotSignedException : Exception
{
    public OvpnNotSignedException(string message) : base(message)
    {
        
    }
}

public class OpenVPN : IAgent
{
    public string Name { get; } = "openvpn";
    public string ApiName { get; } = "ovpn";
    
    private Logger _logger;
    private ProtocolProcess _pp;
    private CertificateVerifier _certificateVerifier;
            
    /// <summary>
    /// Regenerated on every Connect and written to the management password file; Disconnect sends
    /// it to log in on the management socket.
    /// </summary>
    private string _managementPassword;
    private string _managementPasswordPath;
    private string _credentialsPath;
    private string _configPath;
    private string _openVPNBinaryPath;      
    /// <summary>
    /// Holds 7000 until a Connect replaces it with the config's management port, which Disconnect
    /// needs to reach the same process.
    /// </summary>
    private int _openVPNPort;
    
    public OpenVPN(Logger logger, ProtocolProcess pp, CertificateVerifier certificateVerifier,
        string managementPasswordPath, string credentialsPath, 
        string configPath, string openVPNBinaryPath)
    {
        _logger = logger;
        _pp = pp;
        _certificateVerifier = certificateVerifier;
        _managementPasswordPath = managementPasswordPath;
        _credentialsPath = credentialsPath;
        _configPath = configPath;
        _openVPNBinaryPath = openVPNBinaryPath;
        _openVPNPort = 7000;
    }

    public async Task<bool> Connect(IVpnConfigBase configuration, string os, string appVersion)
    {
        try
        {
            // Any exception from here on is caught below and reported as false, including a
            // configuration that is not an OVPNConfig.
            CreateManagementPasswordFile();
            
            var ovpnConfig = configuration as OVPNConfig ?? throw new ConfigParseException("ConfigParseException");
            _openVPNPort = ovpnConfig.ManagementPort;

            CreateCredentialsFile(configuration.VpnUsername, configuration.VpnPassword);
            CreateConfigFile(ovpnConfig);

            if (!_certificateVerifier.HaveSameCertificate(_openVPNBinaryPath))
            {
                throw new OvpnNotSignedException(
                    $"Certificate check failed for {_openVPNBinaryPath}: {_certificateVerifier.LastVerificationDetail}");
            }

            // Double quotes are removed because both values go inside quoted arguments; a null
            // value stays null and interpolates as empty text.
            var safeOs = os?.Replace("\"", "");
            var safeAppVersion = appVersion?.Replace("\"", "");

            var processArguments =
                $"--config \"{_configPath}\" " +
                $"--auth-user-pass \"{_credentialsPath}\" " +
                $"--auth-nocache " +
                $"--management 127.0.0.1 {ovpnConfig.ManagementPort} \"{_managementPasswordPath}\" " +
                $"--push-peer-info " +
                $"--setenv UV_GA_OS \"{safeOs}\" " +
                $"--setenv UV_GA_VER \"{safeAppVersion}\"";

            // Succeeds when the output shows the initialization-complete line and fails on an
            // AUTH_FAILED line, with 30000 passed as the limit.
            var connectResult = await _pp.Connect(_openVPNBinaryPath, processArguments, "Initialization Sequence Completed", 
                new[] { "AUTH_FAILED" }, Name, 30000);

            _logger.Debug("VpnUsername:" + configuration.VpnUsername);

            return connectResult;
        }
        catch (Exception e)
        {
            // IO errors are logged at debug level and all others at error level; both paths return
            // false.
            if(e is IOException)
                _logger.Debug(e);
            else
                _logger.Error(e);
            return false;
        }
    }

    public async Task<bool> Disconnect()
    {
        var error = false;
        
        var isRunning = await IsProcessRunning();

        _logger.Debug("Running result " + isRunning);
        
        // The management SIGTERM comes first, then a wait on ProtocolProcess; an error in either
        // step, other than an ObjectDisposedException, falls back to killing by name. The method
        // returns true on every path.
        if (isRunning)
        {
            try
            {
                using var mgmt = new OpenVPNManagementClient(_logger);   
                await mgmt.ConnectAsync(_openVPNPort, _managementPassword);
                await mgmt.SendSigterm();
            }
            catch (Exception e)
            {
                _logger.Debug(e.GetType().ToString());
                error = true;
            }
           
            try
            {
                await _pp.Disconnect("process exiting", 30000);
            }
            catch (Exception e)
            {
                if(e is not ObjectDisposedException)
                {
                    _logger.Error(e);
                    error = true;
                }
            }

            if (error)
            {
                await KillTheProcessIfRuns();
            }
        }
        
        return true;
    }

    /// <summary>
    /// Matches by process name, so it kills every process named openvpn, not only the one this
    /// class started.
    /// </summary>
    public Task<bool> KillTheProcessIfRuns()
    {
        foreach (var process in Process.GetProcessesByName("openvpn"))
        {
            process.Kill();
        }

        return Task.FromResult(true);
    }
    
    public Task<bool> IsProcessRunning()
    {
        var processArr = Process.GetProcessesByName("openvpn");

        foreach (var process in processArr)
        {
            _logger.Debug("ProcessIsRunning");
            return Task.FromResult(true);
        }

        _logger.Debug("ProcessIsNotRunning");
        return Task.FromResult(false);
    }
    
    private void CreateManagementPasswordFile()
    {
        _managementPassword = RandomString(16);
        WriteToFile(_managementPasswordPath, _managementPassword);
    }

    private void CreateCredentialsFile(string username, string password)
    {
        // Username on the first line and password on the second, the layout --auth-user-pass
        // reads.
        WriteToFile(_credentialsPath, username +"\r\n"+ password);
    }

    private void CreateConfigFile(OVPNConfig config)
    {
        WriteToFile(_configPath, config.OvpnConfigData);
    }

    /// <summary>
    /// Each character is drawn from the 62 letters and digits by RandomNumberGenerator, so a length
    /// of 16 makes 16 independent draws.
    /// </summary>
    private string RandomString(int length)
    {
        var chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var randomString = "";
        
        for (var i = 0; i < length; i++)
        {
            randomString += chars[RandomNumberGenerator.GetInt32(chars.Length)];
        }

        return randomString;
    }
    
    /// <summary>
    /// Has no await, so it writes and closes the file before returning and callers need not await
    /// it; CreateText replaces any existing file.
    /// </summary>
    private async Task WriteToFile(string path, string content)
    {
        using var newTask = File.CreateText(path);
        newTask.WriteLine(content);
    }
}
