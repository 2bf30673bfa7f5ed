/*
 * Implements a WireGuard VPN agent. It activates a peer with the gateway, writes a WireGuard
 * config file, starts the tunnel and opens a secure session. It then widens AllowedIPs with
 * addresses resolved from domains and hands the live tunnel to the session routine. Connect and
 * Reconnect both end in StartFullTunnel, which on success caches the config and activation result.
 * Reconnect, CheckActivation and DoDisconnect depend on that cache. Session-routine failures and
 * OS network events feed back through the fresh-activation flag and the underlay fingerprint.
 */
using System.Net;
using System.Net.Sockets;
using TordeTra.Shared;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain;
using MireZa.TordeTra.Services.Proto.Domain.Models;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard;

public class WireGuard : IAgent
{
    /// <summary>
    /// Raised again from the session routine's own event once the fresh-activation flag has been
    /// updated.
    /// </summary>
    public event Action? OnTunnelFailed;

    public string ApiName { get; } = "wireguard";
    public string Name { get; } = "wireguard";

    private readonly Logger _logger;
    private readonly string _configPath;
    private readonly IWireGuardManager _wireGuardManager;
    private readonly IWireguardStatistic _wireguardStatistic;
    private readonly WireGuardSecureSessionDataSender _secureSessionDataSender;
    private readonly WireGuardAllowedIpsCalculator _allowedIpsCalculator;
    private readonly WireGuardDomainNameTranslator _domainNameTranslator;
    private readonly WireGuardSessionRoutine _wireguardSessionRoutine;
    private readonly IConnectionActivator _connectionActivator;
    private readonly WgGatewayApiClient _wgGatewayApiClient;
    private readonly Func<string> _deviceUuidProvider;

    /// <summary>
    /// Connect sets this even when the connection then fails, and Reconnect replaces it after a
    /// config refresh. Disconnect clears it, and Reconnect returns Unrecoverable while it is null.
    /// </summary>
    private WireGuardConfig? _currentConfig;
    private string? _gatewayUUID;

    /// <summary>
    /// This field and the next are written only by a successful StartFullTunnel. Disconnect does
    /// not clear them, so they keep describing the last tunnel that came up.
    /// </summary>
    private WireGuardConfig? _cacheConfig;
    private WireguardActivationResult? _cacheActivationResult;

    // Set when a tunnel failure came with a public IP change, so the next Reconnect does not restart
    // with the cached activation and runs a fresh activation instead.
    private volatile bool _forceFreshActivation;

    // IP-change detection runs off OS network events. The fingerprint dedups repeated events for one underlay change.
    private readonly object _underlayLock = new();
    /// <summary>
    /// This stays null until a tunnel first comes up, and OnNetworkChanged ignores every event
    /// while it is null.
    /// </summary>
    private string? _lastUnderlayFingerprint;
    
    public WireGuard(
        Logger logger,
        IWireGuardManager wireGuardManager,
        IWireguardStatistic wireGuardStatistic,
        string configPath, 
        WireGuardAllowedIpsCalculator allowedIpsCalculator, 
        WireGuardDomainNameTranslator domainNameTranslator, 
        WireGuardSessionRoutine wireguardSessionRoutine, 
        WireGuardSecureSessionDataSender secureSessionDataSender,
        IConnectionActivator connectionActivator,
        WgGatewayApiClient gatewayApiClient,
        Func<string> deviceUuidProvider)
    {
        _logger = logger;
        _wireGuardManager = wireGuardManager;
        _secureSessionDataSender = secureSessionDataSender;
        _configPath = configPath;
        _allowedIpsCalculator = allowedIpsCalculator;
        _domainNameTranslator = domainNameTranslator;
        _wireguardStatistic = wireGuardStatistic;
        _wireguardSessionRoutine = wireguardSessionRoutine;
        _connectionActivator = connectionActivator;
        _wgGatewayApiClient = gatewayApiClient;
        _deviceUuidProvider = deviceUuidProvider;

        // The flag is set before the event is raised again, so a Reconnect started by a listener
        // already sees it.
        wireguardSessionRoutine.OnTunnelFailed += ipChanged =>
        {
            if (ipChanged) _forceFreshActivation = true;
            OnTunnelFailed?.Invoke();
        };
    }
    
    /// <summary>
    /// The subnet check runs before anything else, and a conflict throws instead of returning
    /// false. NoSlotAvailableException and cancellation propagate to the caller. Every other
    /// failure is logged and reported as false.
    /// </summary>
    public async Task<bool> Connect(IVPNConfig configuration, string os, string appVersion, string gatewayUUID, CancellationToken cancellationToken)
    {
        if (configuration is not WireGuardConfig config)
            throw new ConfigParseException("Expected WireGuardConfig");

        _currentConfig = config;
        _gatewayUUID = gatewayUUID;

        var conflict = SubnetConflictDetector.FindConflictingLocalSubnet(config.ClientPrivateIp, config.ClientPrivateMask, _logger);
        if (conflict != null)
        {
            _logger.Info($"Subnet conflict - VPN subnet overlaps local network {conflict}");
            throw new SubnetConflictException("VPN subnet overlaps with a local network");
        }

        try
        {
            return await DoConnect(config, gatewayUUID, cancellationToken);
        }
        catch (global::TordeTra.Shared.API.Models.NoSlotAvailableException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.Info(e);
            return false;
        }
    }

    /// <summary>
    /// DoDisconnect throws WireguardNoCacheDataException if no tunnel ever came up; that exception
    /// is logged here and gives false. The finally block clears the stored config and gateway in
    /// every case, so a later Reconnect returns Unrecoverable.
    /// </summary>
    public async Task<bool> Disconnect()
    {
        try
        {
            return await DoDisconnect();
        }
        catch (Exception e)
        {
            _logger.Info(e);
            return false;
        }
        finally
        {
            _currentConfig = null;
            _gatewayUUID = null;
        }
    }
    
    /// <summary>
    /// Loops until it succeeds, hits a terminal error or is cancelled. When the gateway still knows
    /// the cached activation, it restarts the tunnel with it. Otherwise, or after a failed start,
    /// it refreshes the config and asks for a fresh activation. Any pass after the first waits five
    /// seconds.
    /// </summary>
    public async Task<ReconnectResult> Reconnect(CancellationToken cancellationToken)
    {
        var config = _currentConfig;

        if (config == null || _gatewayUUID == null)
        {
            _logger.Info("No stored config or gateway - WireGuard reconnect cannot recover");
            return ReconnectResult.Unrecoverable;
        }

        var conflict = SubnetConflictDetector.FindConflictingLocalSubnet(config.ClientPrivateIp, config.ClientPrivateMask, _logger);
        if (conflict != null)
        {
            _logger.Info($"Subnet conflict - VPN subnet overlaps local network {conflict}");
            return ReconnectResult.SubnetConflict;
        }
        
        // Stops the old session routine before any new tunnel is tried; StartFullTunnel starts it
        // again on success.
        _wireguardSessionRoutine.Stop();

        // The IP-change flag is read but not cleared here: an IP swap can fail the tunnel repeatedly, so the
        // flag must survive multiple Reconnect calls. It is cleared once a tunnel comes up.
        var forceFreshActivation = _forceFreshActivation;

        // New skips the delay on the first pass only; Error and StartFail both wait before the
        // next attempt.
        var reason = ReconnectReason.New;
        // A window for retrying check errors, set on the first check and reset after any non-Error
        // result. For example, with a timeout of 30, errors keep retrying every 5 seconds or so.
        // The first error after 30 seconds is treated as NotFound, which leads to a fresh
        // activation.
        DateTime? activationCheckDeadline = null;
        // Counts consecutive refreshes that returned null; a successful refresh resets it to zero.
        var configRefreshFailures = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            if (reason != ReconnectReason.New)
            {
                try 
                { 
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken); 
                }
                catch (OperationCanceledException) 
                { 
                    return ReconnectResult.Retry; 
                }
            }

            try
            {
                if (activationCheckDeadline == null)
                {
                    activationCheckDeadline = DateTime.UtcNow.AddSeconds(
                        _cacheActivationResult?.ActivationCheckTimeout ?? 30);
                }
            
                var checkResult = await CheckActivation(config, cancellationToken);

                if (checkResult == ActivationCheckResult.Error)
                {
                    if (DateTime.UtcNow < activationCheckDeadline.Value)
                    {
                        reason = ReconnectReason.Error;
                        continue;
                    }
                    // Past the deadline the activation is presumed gone, so the loop falls through
                    // to a fresh activation.
                    checkResult = ActivationCheckResult.NotFound;
                }

                activationCheckDeadline = null;

                // After a StartFail the cached registration is not reused: the config is refreshed and a
                // fresh activation is started instead.
                if (checkResult == ActivationCheckResult.Exists && reason != ReconnectReason.StartFail &&
                    !forceFreshActivation && _cacheActivationResult != null)
                {
                    if (await StartFullTunnel(config, _cacheActivationResult, cancellationToken))
                        return ReconnectResult.Success;

                    reason = ReconnectReason.StartFail;
                    continue;
                }
                
                if (reason == ReconnectReason.StartFail)
                {
                    // The three terminal API exceptions from the refresh are not caught here; they
                    // reach the loop's catch blocks below.
                    var refreshedConfig = await RefreshConfig(_gatewayUUID);

                    if (refreshedConfig == null)
                    {
                        // Bound the unreachable case so a dead gateway doesn't spin forever.
                        if (++configRefreshFailures >= 2)
                            return ReconnectResult.GatewayUnavailable;
                        // Still a StartFail: the next pass waits, then refreshes again.
                        reason = ReconnectReason.StartFail;
                        continue;
                    }

                    configRefreshFailures = 0;
                    config = refreshedConfig;
                    _currentConfig = refreshedConfig;
                }
                
                // Only on the IP-change path is the running tunnel stopped before a new activation
                // is requested. Other paths leave teardown to the cleanup inside StartFullTunnel.
                if (forceFreshActivation)
                    await _wireGuardManager.StopTunnel();

                var freshActivation = await _connectionActivator.WireguardActivation(_gatewayUUID);

                if (await StartFullTunnel(config, freshActivation, cancellationToken))
                    return ReconnectResult.Success;
                    
                // A failed start with a fresh activation also forces a config refresh on the next
                // pass.
                reason = ReconnectReason.StartFail;
            }
            catch (OperationCanceledException)
            {
                // This also covers cancellation raised inside the check, the activation or the
                // tunnel start.
                return ReconnectResult.Retry; 
            }
            catch (global::TordeTra.Shared.API.Models.NoSlotAvailableException)
            {
                return ReconnectResult.NoSlotAvailable;
            }
            catch (global::TordeTra.Shared.API.Models.ResourceNotFoundException)
            {
                // Gateway or team gone - not a transient failure. Stop the loop.
                return ReconnectResult.GatewayUnavailable;
            }
            catch (global::TordeTra.Shared.API.Models.RefreshTokenExpiredException)
            {
                return ReconnectResult.TokenExpired;
            }
            catch (Exception e)
            {
                // Any other failure is logged and retried after the delay, with no limit on
                // attempts.
                _logger.Info(e);
                reason = ReconnectReason.Error;
            }
        }

        // Reached only when cancellation is seen at the top of the loop.
        return ReconnectResult.Retry;
    }

    /// <summary>
    /// Returns NotFound without asking the gateway when there is no cached activation id or any of
    /// the three PEM values is missing. The gateway address comes from the passed config, which may
    /// be a refreshed one, while the port comes from the cached activation.
    /// </summary>
    private async Task<ActivationCheckResult> CheckActivation(
        WireGuardConfig config,
        CancellationToken cancellationToken)
    {
        var activation = _cacheActivationResult;
        if (activation?.ActivationUuid == null || config.UserCertificate == null ||
            config.UserPrivateKey == null || config.TeamCertificate == null)
            return ActivationCheckResult.NotFound;

        var p = new WgGatewayConnectionParams
        {
            GwPublicIp = config.GwPublicIp,
            WgmPublicPort = activation.WgmPublicPort,
            GwId = config.GwID,
            PeerId = config.VpnUsername,
            ActivationId = activation.ActivationUuid,
            UserCertificatePem = config.UserCertificate,
            UserPrivateKeyPem = config.UserPrivateKey,
            TeamCertificatePem = config.TeamCertificate,
        };

        return await _wgGatewayApiClient.ActivationCheck(p, cancellationToken);
    }
    
    /// <summary>
    /// First requests the config without a token. If the gateway demands MFA, or rejects the MFA
    /// code, it gets a token from GetOrToken and retries once. The three terminal exceptions are
    /// rethrown so Reconnect can map them, and any other failure is logged and gives null.
    /// </summary>
    private async Task<WireGuardConfig?> RefreshConfig(string gatewayUUID)
    {
        var needsAdditionalAuth = false;
        
        try
        {
            return await _connectionActivator.GetWireGuardConfig(gatewayUUID, null);
        }
        catch (Exception e) when (e is global::TordeTra.Shared.API.Models.MfaRequiredException 
                                     or global::TordeTra.Shared.API.Models.MfaCodeForbiddenException)
        {
            needsAdditionalAuth = true;
        }
        catch (global::TordeTra.Shared.API.Models.NoSlotAvailableException)
        {
            throw;
        }
        catch (global::TordeTra.Shared.API.Models.ResourceNotFoundException)
        {
            throw;
        }
        catch (global::TordeTra.Shared.API.Models.RefreshTokenExpiredException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.Info(e);
            return null;
        }

        if (needsAdditionalAuth)
        {
            try 
            {
                var orToken = await _connectionActivator.GetOrToken();
                return await _connectionActivator.GetWireGuardConfig(gatewayUUID, orToken);
            }
            catch (global::TordeTra.Shared.API.Models.NoSlotAvailableException) { throw; }
            catch (global::TordeTra.Shared.API.Models.ResourceNotFoundException) { throw; }
            catch (global::TordeTra.Shared.API.Models.RefreshTokenExpiredException) { throw; }
            catch (Exception e)
            {
                _logger.Info(e);
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Both do nothing for this agent; tunnel failures arrive through the session routine's
    /// OnTunnelFailed instead.
    /// </summary>
    public void StartMonitoring(string clientPrivateIp, string gwPrivateIp, int? metric) { }
    public void StopMonitoring() { }
    
    /// <summary>
    /// Always returns true; a failing cleanup surfaces only as an exception.
    /// </summary>
    public async Task<bool> KillTheProcessIfRuns()
    {
        await _wireGuardManager.CleanupExistingTunnel();
        return true;
    }

    /// <summary>
    /// The fingerprint is computed outside the lock, and only the compare-and-store is locked. An
    /// event is ignored when the fingerprint cannot be computed, when no tunnel has bound one yet,
    /// or when the underlay is unchanged. Only a real change is stored and passed to the session
    /// routine.
    /// </summary>
    public Task OnNetworkChanged()
    {
        var fingerprint = UnderlayFingerprint.Compute();
        lock (_underlayLock)
        {
            if (fingerprint == null || _lastUnderlayFingerprint == null || fingerprint == _lastUnderlayFingerprint)
                return Task.CompletedTask;

            _lastUnderlayFingerprint = fingerprint;
        }

        _logger.Info("WG underlay network changed - expediting public IP probe");
        _wireguardSessionRoutine.NotifyUnderlayChanged();
        return Task.CompletedTask;
    }
    
    // region PRIVATE METHODS
    
    private async Task<bool> DoConnect(WireGuardConfig config, string gatewayUUID, CancellationToken cancellationToken)
    {
        // Always requests a fresh activation; the cached one is reused only by Reconnect.
        var activationResult = await _connectionActivator.WireguardActivation(gatewayUUID);
        
        return await StartFullTunnel(config, activationResult, cancellationToken);
    }

    /// <summary>
    /// Requires the cache left by a successful StartFullTunnel. It stops the session routine, then
    /// sends session end with RX and TX byte counts, or with nulls when no statistics exist. The
    /// session end goes to the gateway's private IP while the tunnel is still up, and the tunnel is
    /// stopped only afterwards.
    /// </summary>
    public async Task<bool> DoDisconnect()
    {
        if (_cacheConfig == null || _cacheActivationResult == null)
            throw new WireguardNoCacheDataException("WireguardNoCacheDataException");
        
        _wireguardSessionRoutine.Stop();
        
        var stats = _wireguardStatistic.GetStatistics();
        if (stats != null)
        {
            _logger.Info($"RX: {stats.Value.Item1} bytes, TX: {stats.Value.Item2} bytes");
            await _secureSessionDataSender.SendSessionEnd(
                _cacheActivationResult.ClientPublicIp, 
                _cacheConfig.GwID,
                _cacheActivationResult.WgmPort,
                _cacheConfig.GwPrivateIp,
                stats.Value.Item1,
                stats.Value.Item2);
        }
        else
        {
            _logger.Info("No RX, TX stats available - no session end");
            await _secureSessionDataSender.SendSessionEnd(
                _cacheActivationResult.ClientPublicIp, 
                _cacheConfig.GwID,
                _cacheActivationResult.WgmPort,
                _cacheConfig.GwPrivateIp,
                null,
                null);
        }
        
        await _wireGuardManager.StopTunnel();
        
        return true;
    }
    
    // If the tunnel endpoint is an IP, exclude it from the AllowedIPs we install so WireGuard never routes
    // its own UDP endpoint through the tunnel.
    private string[] ExcludeEndpoint(string[] disallowedIps, string gwPublicIp)
    {
        if (!IPAddress.TryParse(gwPublicIp, out var endpoint))
        {
            _logger.Info("WG endpoint is not an IP address, leaving split tunnel untouched");
            return disallowedIps;
        }

        var endpointCidr = endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? $"{endpoint}/128" : $"{endpoint}/32";

        // The list is left as is when the endpoint is already listed either as a CIDR or as a bare
        // address.
        if (disallowedIps.Contains(endpointCidr) || disallowedIps.Contains(gwPublicIp))
            return disallowedIps;

        _logger.Info($"WG excluding tunnel endpoint {endpointCidr} from AllowedIPs");
        return disallowedIps.Append(endpointCidr).ToArray();
    }

    /// <summary>
    /// Works in two phases. The tunnel first comes up with AllowedIPs built from the static IP
    /// lists, and the session is opened over it. Domains are then resolved, and the combined
    /// AllowedIPs are applied by hot update, or by restarting the tunnel when that is unavailable.
    /// Only full success updates the cache, starts the session routine, binds the underlay
    /// fingerprint and clears the fresh-activation flag.
    /// </summary>
    private async Task<bool> StartFullTunnel(WireGuardConfig config, WireguardActivationResult activationResult, CancellationToken cancellationToken)
    {
        _logger.Debug($"WG split tunnel input: allowed_ips=[{string.Join(", ", config.AllowedIps)}], disallowed_ips=[{string.Join(", ", config.DisallowedIps)}], allowed_domains=[{string.Join(", ", config.AllowedDomains)}], disallowed_domains=[{string.Join(", ", config.DisallowedDomains)}]");

        // The endpoint is added to the disallowed list before both AllowedIPs calculations, so the
        // final set also leaves it out.
        var disallowedIps = ExcludeEndpoint(config.DisallowedIps, config.GwPublicIp);
        var allowedIpsConfig = _allowedIpsCalculator.Calculate(config.AllowedIps, disallowedIps);

        _logger.Debug($"WG initial AllowedIPs: {allowedIpsConfig}");

        var dnsConfig = string.Join(",", config.Dns);

        // Any leftover tunnel is removed before the config file is overwritten and started.
        await _wireGuardManager.CleanupExistingTunnel();

        // First: Normal config from gateway for establish the connection with gateway
        CreateAndWriteConfigFile(config.ClientPrivateIp, activationResult.WgpPrivKey, dnsConfig,
            activationResult.WgsPubKey, activationResult.WgpPskKey, config.GwPublicIp,
            config.WgPort, allowedIpsConfig);

        // On failure the cache is left untouched, so an earlier cached activation stays available
        // to Reconnect.
        if (!await _wireGuardManager.StartTunnel(_configPath, cancellationToken))
        {
            await _wireGuardManager.CleanupExistingTunnel();
            return false;
        }

        // Brief delay to let the tunnel interface fully initialize before connectivity tests
        await Task.Delay(TimeSpan.FromMilliseconds(300));

        _secureSessionDataSender.BeginSession(
            activationResult.WgpPskKey,
            activationResult.ActivationUuid ?? string.Empty,
            _deviceUuidProvider(),
            config.VpnUsername,
            activationResult.ReplyTimeouts);

        // The byte counts logged before and after sess_start show whether any traffic crossed the
        // tunnel during the handshake.
        var bytesBeforeStart = _wireguardStatistic.GetStatistics();
        _logger.Info($"WG tunnel bytes before sess_start: RX={bytesBeforeStart?.Item1}, TX={bytesBeforeStart?.Item2}");

        var sessionStarted = await _secureSessionDataSender.SendSessionStart(
                activationResult.ClientPublicIp,
                config.GwID,
                activationResult.WgmPort,
                config.GwPrivateIp);

        var bytesAfterStart = _wireguardStatistic.GetStatistics();
        _logger.Info($"WG tunnel bytes after sess_start: RX={bytesAfterStart?.Item1}, TX={bytesAfterStart?.Item2}");

        if (!sessionStarted)
        {
            await _wireGuardManager.StopTunnel();
            return false;
        }
        
        // Domains are resolved only after the session has started, and the results are merged with
        // the static lists, including the excluded endpoint.
        var (domainAllowedIps, domainDisallowedIps) = await _domainNameTranslator.Translate(config.AllowedDomains, config.DisallowedDomains);
        _logger.Debug($"WG domain-resolved IPs: allowed=[{string.Join(", ", domainAllowedIps)}], disallowed=[{string.Join(", ", domainDisallowedIps)}]");
        var updatedAllowedIps = config.AllowedIps.Concat(domainAllowedIps).ToArray();
        var updatedDisallowedIps = disallowedIps.Concat(domainDisallowedIps).ToArray();
        
        var allowedIpsFullConfig = _allowedIpsCalculator.Calculate(updatedAllowedIps, updatedDisallowedIps);
        var allowedIpsEntries = allowedIpsFullConfig.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _logger.Debug($"WG final AllowedIPs ({allowedIpsEntries.Length} CIDRs): {allowedIpsFullConfig}");
        
        // The update targets the peer identified by the server public key.
        var hotUpdated = await _wireGuardManager.UpdateAllowedIps(
            activationResult.WgsPubKey,
            allowedIpsEntries);

        if (!hotUpdated)
        {
            _logger.Info("Hot-update not available, falling back to tunnel restart");
            await _wireGuardManager.StopTunnel();
            CreateAndWriteConfigFile(config.ClientPrivateIp, activationResult.WgpPrivKey, dnsConfig,
                activationResult.WgsPubKey, activationResult.WgpPskKey, config.GwPublicIp,
                config.WgPort, allowedIpsFullConfig);
            
            // The restart writes the full AllowedIPs into the file, so the restarted tunnel ends
            // up with the same routes a hot update would install.
            if (!await _wireGuardManager.StartTunnel(_configPath, cancellationToken))
            {
                await _wireGuardManager.CleanupExistingTunnel();
                return false;
            }
        }
        
        // The cache is updated only after the tunnel is fully configured; Reconnect and
        // DoDisconnect read these values.
        _cacheConfig = config;
        _cacheActivationResult = activationResult;

        _wireguardSessionRoutine.Start(config, activationResult, _wireguardStatistic);

        // Bind the current underlay only once the session is up.
        var underlayFingerprint = UnderlayFingerprint.Compute();
        lock (_underlayLock)
            _lastUnderlayFingerprint = underlayFingerprint;

        // This ends the fresh-activation mode set by a failure that came with an IP change.
        _forceFreshActivation = false;

        return true;
    }

    /// <summary>
    /// Overwrites the file at the configured path on every call. The client address is always
    /// written as a single /32 host. PersistentKeepalive is given in seconds, which is WireGuard's
    /// unit for it.
    /// </summary>
    private void CreateAndWriteConfigFile(string clientPrivateIp, string wgpPrivKey, string dnsConfig, string wgsPubKey, string wgpPskKey, string gwPublicIp, int wgPort, string allowedIpsConfig)
    {
        var fullConfig = $"""
[Interface]
Address = {clientPrivateIp}/32
PrivateKey = {wgpPrivKey}
DNS = {dnsConfig}

[Peer]
PublicKey = {wgsPubKey}
PresharedKey = {wgpPskKey}
Endpoint = {gwPublicIp}:{wgPort}
AllowedIPs = {allowedIpsConfig}
PersistentKeepalive = 25
""";

        using var streamWriter = File.CreateText(_configPath);
        streamWriter.WriteLine(fullConfig);
    }

    // endregion PRIVATE METHODS

    private enum ReconnectReason { New, Error, StartFail }
}
