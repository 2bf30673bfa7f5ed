/*
 * Background service that builds the whole updater object graph in its constructor and then runs
 * it. Init chooses the API address and the manifest key pair, creates the data folders, and wires
 * storage, API clients, the update and auth services, the pipe messenger and the module into one
 * MessageBroker. ExecuteAsync runs the broker's listening and the uninstall guard's startup sweep
 * side by side, but waits only on the broker. StopAsync stops the broker before the base class
 * cancels the stopping token, and a failure while running exits the process with code 1.
 */
using System.Net.Http;
using System.Reflection;
using TordeTra.Shared;
using TordeTra.Shared.Models;
using TordeTra.Shared.Storage;
using TordeTra.Shared.API;
using MitaZo.TordeTra.Auth.Service;
using MitaZo.TordeTra.Client.Boundary;
using MitaZo.TordeTra.Client.Service;
using MitaZo.TordeTra.Main;
using MitaZo.TordeTra.Main.Storage;
using MitaZo.TordeTra.Services;
using MitaZo.TordeTra.Update.Boundary;
using MitaZo.TordeTra.Update.Domain;
using MitaZo.TordeTra.Update.Domain.Models;
using MitaZo.TordeTra.Update.Service;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Hosting;

// ReSharper disable InconsistentNaming

namespace MitaZo.TordeTra;

public class UpdaterService : BackgroundService
{
    /// <summary>
    /// Fixed at compile time; Init chooses the API address and key pair from it, and Production
    /// goes to the default branch.
    /// </summary>
    public const global::TordeTra.Shared.Models.ApplicationEnvironment CurrentEnvironment = global::TordeTra.Shared.Models.ApplicationEnvironment.Production;

    private readonly Logger _logger;
    /// <summary>
    /// Both this and _nsisUninstallGuard are assigned by Init during construction, so they are set
    /// before the host calls ExecuteAsync or StopAsync.
    /// </summary>
    private MessageBroker _messageBroker;
    private NsisUninstallGuard _nsisUninstallGuard;
    private readonly IDataProtectionProvider _rootProvider;

    /// <summary>
    /// Both arguments come from the host's container: the provider from AddDataProtection and the
    /// logger registered in Program. All wiring happens here, so a failure in Init shows up as a
    /// failure to construct the service.
    /// </summary>
    public UpdaterService(IDataProtectionProvider rootProvider, Logger logger)
    {
        _rootProvider = rootProvider;
        _logger = logger;
        Init();
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // Stop message broker first for graceful shutdown via Windows SCM
        try
        {
            // Exceptions are logged so that base.StopAsync still runs and cancels the stopping
            // token.
            _messageBroker?.Stop();
        }
        catch (Exception ex)
        {
            _logger.Info($"Error stopping message broker: {ex.Message}");
        }

        _logger.Info("Stopping updater");
        return base.StopAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            _logger.Info($"MitaZo service starting - Version: {version}");
            // Awaited below, after the sweep has started, so exceptions from Start reach the
            // catch.
            var messengerTask = Task.Run(async () => await _messageBroker.Start(stoppingToken), stoppingToken);

            // Run startup sweep in background to not block messaging loop
            var nsisSweepTask = Task.Run(async () =>
            {
                try
                {
                    await _nsisUninstallGuard.RemoveLegacyNsisInstallationAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.Warn($"NSIS startup sweep failed: {ex.Message}");
                }
            }, stoppingToken);
            // The sweep task is not awaited, so ExecuteAsync can finish while the sweep still
            // runs; its failures are logged inside its own catch.
            await messengerTask;
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            // Any exception from the broker's run is logged and then ends the whole process with
            // exit code 1.
            Environment.Exit(1);
        }
    }

    private void Init()
    {
        // rootFolder ends with a backslash, so file names are appended directly, as in rootFolder
        // + "memory.txt".
        var rootFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                         "\\TordeTra\\Updater\\";
        var env = CurrentEnvironment;
        var cmdClient = new CmdClient(_logger);

        // Folders are created before any storage below uses them.
        CreateFolders(rootFolder, cmdClient);
        var apiUrl = "";
        ApiKey currentKey;
        ApiKey secondKey;

        // PreRelease and Staging share the same key pair and differ only in API address.
        switch (env)
        {
            case global::TordeTra.Shared.Models.ApplicationEnvironment.PreRelease:
                apiUrl = "https://api.pre-release.example/v8";
                currentKey = new ApiKey
                {
                    Value = "STAGING_PUBLIC_KEY_1",
                    Identifier = "STAGING_KEY_ID_1"
                };
                secondKey = new ApiKey
                {
                    Value = "STAGING_PUBLIC_KEY_2",
                    Identifier = "STAGING_KEY_ID_2"
                };
                break;
            case global::TordeTra.Shared.Models.ApplicationEnvironment.Staging:
                apiUrl = "https://api.staging.example/v8";
                currentKey = new ApiKey
                {
                    Value = "STAGING_PUBLIC_KEY_1",
                    Identifier = "STAGING_KEY_ID_1"
                };
                secondKey = new ApiKey
                {
                    Value = "STAGING_PUBLIC_KEY_2",
                    Identifier = "STAGING_KEY_ID_2"
                };
                break;
            default:
                apiUrl = "https://api.updates.example/v8";
                currentKey = new ApiKey
                {
                    Value = "PRODUCTION_PUBLIC_KEY_1",
                    Identifier = "PRODUCTION_KEY_ID_1"
                };
                secondKey = new ApiKey
                {
                    Value = "PRODUCTION_PUBLIC_KEY_2",
                    Identifier = "PRODUCTION_KEY_ID_2"
                };
                break;
        }

        // TORDETRA_API_URL points the service at another API; only the key pair given with it is
        // trusted then.
        var apiUrlSetting = Environment.GetEnvironmentVariable("TORDETRA_API_URL");
        if (!string.IsNullOrEmpty(apiUrlSetting))
        {
            apiUrl = apiUrlSetting;
            // A missing key variable becomes an empty string rather than null.
            currentKey = secondKey = new ApiKey
            {
                Value = Environment.GetEnvironmentVariable("TORDETRA_UPDATE_KEY") ?? "",
                Identifier = Environment.GetEnvironmentVariable("TORDETRA_UPDATE_KEY_ID") ?? ""
            };
        }

        var protectionPurpose = "MireZa.TordeTra.v1";
        // Data protected under one purpose string cannot be unprotected under another, so changing
        // this value makes data protected under the old one unreadable here.
        var protector = _rootProvider.CreateProtector(protectionPurpose);

        var updaterStorage = new Storage(rootFolder + "memory.txt", _logger, protector);

        var webApiTokenStorage = new WebApiTokenStorage();
        // The same token storage instance is later given to AuthService, so both work on one token
        // store.
        var apiBase = new APIBase(_logger, apiUrl, webApiTokenStorage, env);
        var apiClient = new APIClient(apiBase, _logger);
        
        // A UUID stored by an earlier run sets the API headers now; otherwise the headers wait for
        // a UUID from the service.
        var deviceUUID = updaterStorage.GetDeviceUUID();
        if (!string.IsNullOrEmpty(deviceUUID))
        {
            apiClient.SetHeaderInformations(deviceUUID);
            _logger.Debug("Initialized API headers with deviceUUID from storage");
        }
        else
        {
            _logger.Warn("DeviceUUID will be set from Service");
        }

        var webApiUpdateClient = new WebApiUpdateClient(_logger, apiClient);


        // The pipe settings file sits in the env folder next to the executable, which
        // CreateFolders creates.
        var pipeStorage =
            new PipeStorage(AppDomain.CurrentDomain.BaseDirectory + "env" + "\\" + "pipeUpdater.json", _logger);
        
        var serviceSender = new ServiceSender(_logger, pipeStorage, cmdClient);
        // This one blocker instance is shared by the installer manager and the update service.
        var executionBlocker = new ExecutionBlocker(_logger);
        var signatureVerifier = new SignatureVerifier(_logger);
        var installerManager = new InstallerManager(_logger, executionBlocker, signatureVerifier);
        var serviceProcessManager = new ServiceProcessManager(_logger);
        var updaterRepository = new UpdaterRepository(updaterStorage);
        var downloadManager = new DownloadManager(_logger, new HttpClient());
        var integrityVerifier = new IntegrityVerifier(_logger);

        // The verifier gets the current and second key together, and the check runs on a 24-hour
        // interval; updaterRepository is the same instance later given to UpdateService.
        var periodicCheck = new PeriodicCheck(_logger, new ManifestGetter(_logger, webApiUpdateClient,
                new ManifestVerifier(_logger, [currentKey, secondKey])), downloadManager, installerManager,
            updaterRepository, integrityVerifier, TimeSpan.FromHours(24));

        // Kept in a field so ExecuteAsync can run its startup sweep; the same instance also goes
        // to UpdateService.
        _nsisUninstallGuard = new NsisUninstallGuard(_logger);
        var updateService = new UpdateService(_logger, webApiUpdateClient, updaterRepository, serviceSender,
            serviceProcessManager, periodicCheck, executionBlocker, _nsisUninstallGuard);
        var authService = new AuthService(_logger, webApiTokenStorage);
        var clientService = new ClientService(_logger, new OsVersionGetter(_logger),
            new ClientRepository(updaterStorage));

        // Check for and recover from interrupted installations
        _logger.Debug("Checking for interrupted installations from previous session");
        try
        {
            // Runs before the messenger and broker are created and before any listening starts; a
            // failure is only logged, so the service still starts.
            updateService.CheckForInterruptedInstallation();
        }
        catch (Exception ex)
        {
            _logger.Warn($"Error checking for interrupted installation: {ex.Message}");
        }

        // The same ClientService instance goes to both the messenger and the module.
        var serviceMessenger = new ServiceMessenger(_logger, serviceSender, clientService);
        var serviceModule = new ServiceModule(_logger, apiClient, clientService, authService, updateService);

        // Constructing the broker subscribes its handlers, so the messenger and the module are
        // connected once Init returns.
        _messageBroker = new MessageBroker(_logger, serviceMessenger, serviceModule);
    }

    private void CreateFolders(string rootFolder, CmdClient cmdClient)
    {
        var workingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        var updaterWorkingFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                   "\\TordeTra\\Updater";
        var pipeEnvironmentPath = workingDirectory + "env";

        if (!Directory.Exists(rootFolder)) Directory.CreateDirectory(rootFolder);
        // rootFolder and updaterWorkingFolder name the same directory, with and without a trailing
        // backslash, so this check normally finds it already created.
        if (!Directory.Exists(updaterWorkingFolder)) Directory.CreateDirectory(updaterWorkingFolder);
        try
        {
            // Set permissions for updaterWorkingFolder
            var directoryInfo = new DirectoryInfo(updaterWorkingFolder);
            var directorySecurity = directoryInfo.GetAccessControl();

            // Remove inherited permissions to prevent write access from parent folders
            directorySecurity.SetAccessRuleProtection(true, false);

            // Add LocalSystem as owner with full control
            var localSystemSid = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
            // Inherited rules were dropped without being copied, so only the folder's explicit
            // rules remain, plus this LocalSystem full-control rule that subfolders and files
            // inherit.
            var systemRule = new System.Security.AccessControl.FileSystemAccessRule(
                localSystemSid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow);

            directorySecurity.AddAccessRule(systemRule);
            // The access-list change takes effect only here; an exception in any step is logged
            // and the env folder is still created.
            directoryInfo.SetAccessControl(directorySecurity);
        }
        catch (Exception e)
        {
            _logger.Info(e.Message);
        }

        // env sits in the executable's folder, not under the data folder, and holds the pipe
        // settings file that Init reads.
        if (!Directory.Exists(pipeEnvironmentPath)) Directory.CreateDirectory(pipeEnvironmentPath);
    }
}
