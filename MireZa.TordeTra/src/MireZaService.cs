using System.Reflection;
using TordeTra.Shared;
using TordeTra.Shared.API;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Main.Storage;
using MireZa.TordeTra.Messengers;
using MireZa.TordeTra.Services;
using MireZa.TordeTra.Services.Auth.Boundary;
using MireZa.TordeTra.Services.Auth.Service;
using MireZa.TordeTra.Services.Client.Boundary;
using MireZa.TordeTra.Services.Client.Domain;
using MireZa.TordeTra.Services.Client.Service;
using MireZa.TordeTra.Services.Proto.Boundary;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;
using MireZa.TordeTra.Services.Proto.Domain;
using MireZa.TordeTra.Services.Proto.Service;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Hosting;

namespace MireZa.TordeTra;

/// <summary>
/// Hosted service that wires all components by hand and runs the app and updater messengers until
/// the host stops.
/// </summary>
public class MireZaService : BackgroundService
{
    /// <summary>
    /// Fixed at compile time; it selects the API endpoint in Init.
    /// </summary>
    public const global::TordeTra.Shared.Models.ApplicationEnvironment CurrentEnvironment =
        global::TordeTra.Shared.Models.ApplicationEnvironment.Production;

    private readonly Logger _logger;
    private readonly IDataProtectionProvider _rootProvider;
    private MessageBroker _messageBroker;
    private ClientMessenger _clientMessenger;
    private UpdaterMessenger _updaterMessenger;

    public MireZaService(IDataProtectionProvider rootProvider, Logger logger)
    {
        _rootProvider = rootProvider;
        _logger = logger;
        Init();
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The stored connection is kept, so a persistent connection comes back at the next start.
        try
        {
            await _messageBroker.DisconnectForShutdown();
        }
        catch (Exception ex)
        {
            _logger.Info($"Error disconnecting for shutdown: {ex.Message}");
        }

        _logger.Info("Stopping service");
        await base.StopAsync(cancellationToken);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        _logger.Info($"MireZa service starting - Version: {version}");
        // Both loops block in WaitForConnection, so each runs on its own thread.
        Task.Run(() => _clientMessenger.Start(stoppingToken), stoppingToken)
            .ContinueWith(t => _logger.Error(t.Exception!.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
        Task.Run(() => _updaterMessenger.Start(stoppingToken), stoppingToken)
            .ContinueWith(t => _logger.Error(t.Exception!.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
        return Task.CompletedTask;
    }

    public Task EnterSleepMode()
    {
        return _messageBroker.EnterSleepMode();
    }

    public void AwakeFromSleepMode()
    {
        _messageBroker.AwakeFromSleepMode();
    }

    private void Init()
    {
        var rootFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                         "\\TordeTra\\Service\\";
        var env = CurrentEnvironment;
        var cmdClient = new CmdClient(_logger);

        if (!Directory.Exists(rootFolder)) Directory.CreateDirectory(rootFolder);
        var pipeEnvironmentPath = AppDomain.CurrentDomain.BaseDirectory + "env";
        if (!Directory.Exists(pipeEnvironmentPath)) Directory.CreateDirectory(pipeEnvironmentPath);

        var apiUrl = env switch
        {
            global::TordeTra.Shared.Models.ApplicationEnvironment.PreRelease => "https://api.pre-release.example/v8",
            global::TordeTra.Shared.Models.ApplicationEnvironment.Staging => "https://api.staging.example/v8",
            _ => "https://api.updates.example/v8"
        };
        // Runs and tests point the service at another API (the stand-in) with this setting.
        apiUrl = Environment.GetEnvironmentVariable("TORDETRA_API_URL") ?? apiUrl;
        // The push channel lives under the API: http(s)://host/v8 -> ws(s)://host/v8/ws.
        var webSocketUrl = "ws" + apiUrl.TrimEnd('/')[4..] + "/ws";

        // The same purpose as the updater's; data protected under another purpose is unreadable.
        var protector = _rootProvider.CreateProtector("MireZa.TordeTra.v1");
        var storage = new Storage(rootFolder + "memory.txt", _logger, protector);

        var webApiTokenStorage = new WebApiTokenStorage();
        var apiBase = new APIBase(_logger, apiUrl, webApiTokenStorage, env);
        var authRepository = new AuthRepository(storage, _logger);
        var apiClient = new APIClient(apiBase, _logger, webApiTokenStorage, authRepository);
        var clientRepository = new ClientRepository(storage);
        var deviceUUID = clientRepository.GetDeviceUUID();
        if (!string.IsNullOrEmpty(deviceUUID))
            apiClient.SetHeaderInformations(deviceUUID);

        var deviceIdentifierGetter = new DeviceIdentifierGetter(_logger);
        var internetConnection = new InternetConnection(_logger, apiUrl);
        var certificateVerifier = new CertificateVerifier(_logger);
        IDevicePosture devicePosture = OperatingSystem.IsWindows()
            ? new DevicePostureWindows(_logger, internetConnection, deviceIdentifierGetter, new OsVersionGetter(_logger))
            : new DevicePostureLinux(_logger, internetConnection, cmdClient, deviceIdentifierGetter);
        var periodicCheck = new PeriodicCheck(devicePosture, _logger);

        var clientService = new ClientService(_logger, clientRepository, new WebApiDeviceInventory(_logger, apiClient),
            new WebApiTeamClient(_logger, apiClient), internetConnection, periodicCheck);
        var authService = new AuthService(_logger, webApiTokenStorage, new WebApiAuthClient(_logger, apiClient),
            authRepository);

        var protoRepository = new ProtoRepository(storage);
        var webApiConfigClient = new WebApiConfigClient(_logger, apiClient);
        // The VPN agents join here as each one builds.
        var (wgManager, wgStatistic) = WireGuardPlatform.CreateManager(_logger);
        var wgSessionDataSender = new WireGuardSecureSessionDataSender(new WireGuardSecurity(), _logger);
        var wgGatewayApiClient = new WgGatewayApiClient(_logger);
        // wg-quick names the interface after the file: TordeTra.
        var wireGuard = new WireGuard(_logger, wgManager, wgStatistic, Path.Combine(rootFolder, "TordeTra.conf"),
            new WireGuardAllowedIpsCalculator(), new WireGuardDomainNameTranslator(_logger),
            new WireGuardSessionRoutine(_logger, wgSessionDataSender, wgGatewayApiClient), wgSessionDataSender,
            webApiConfigClient, wgGatewayApiClient, clientService.GetDeviceUUID);
        IAgent[] agents =
        [
            // Debian's openvpn on Linux; on Windows the one bundled beside the service.
            new Services.Proto.Boundary.Protocols.Agents.OpenVPN.OpenVPN(_logger, new ProtocolProcess(_logger),
                certificateVerifier, rootFolder + "ovpn-management.txt", rootFolder + "ovpn-credentials.txt",
                rootFolder + "config.ovpn", OperatingSystem.IsWindows()
                    ? Path.Combine(DriverPackage.Folder("openvpn"), "openvpn.exe")
                    : "/usr/sbin/openvpn"),
            // rasdial.exe dials the entry of its own phonebook in the data folder over port VPN2-0.
            new IKEv2(_logger, new ProtocolProcess(_logger), protoRepository, rootFolder + "rasphone.pbk", "2"),
            wireGuard
        ];
        var vpnManager = new VpnManager(_logger, agents, internetConnection);
        var protoService = new ProtoService(_logger, protoRepository, new WebApiCertificateClient(_logger, apiClient),
            webApiConfigClient, new WebApiSlotsClient(_logger, apiClient),
            new WebApiDeviceAccessLogClient(_logger, apiClient), vpnManager, agents,
            new CertificateInstaller(_logger, rootFolder + "rootCA.crt"), internetConnection);

        var serviceModule = new ServiceModule(protoService, clientService, authService, apiClient, internetConnection,
            _logger, certificateVerifier);

        _clientMessenger = new ClientMessenger(_logger, cmdClient,
            new PipeStorage(pipeEnvironmentPath + "\\" + "pipeClient.json", _logger));
        _updaterMessenger = new UpdaterMessenger(_logger, cmdClient,
            new PipeStorage(pipeEnvironmentPath + "\\" + "pipeUpdater.json", _logger));

        _messageBroker = new MessageBroker(_logger, _clientMessenger, _updaterMessenger,
            new WebSocketMessenger(_logger, webSocketUrl), new UpdaterServiceManager(_logger),
            new TapAdapterServiceManager(_logger), new DcoAdapterServiceManager(_logger), serviceModule,
            new PreUpdateRepository(storage, _logger));
    }
}
