using System;
using System.Text.Json;
using System.Threading.Tasks;
using TordeTra.Shared;
using TordeTra.Shared.API.Models;
using TordeTra.Shared.Models;
using MitaZo.TordeTra.Auth.Service;
using MitaZo.TordeTra.Client.Service;
using MitaZo.TordeTra.Main;
using MitaZo.TordeTra.Update.Domain;
using MitaZo.TordeTra.Update.Domain.Models;
using MitaZo.TordeTra.Update.Service;
using Microsoft.Win32;

namespace MitaZo.TordeTra.Services;

/// <summary>
/// Core service logic that processes client requests and emits responses.
/// Framework-agnostic to allow testing and reuse in different hosting contexts.
/// </summary>

public class ServiceModule
{
    private readonly Logger _logger;
    private readonly APIClient _apiClient;
    private readonly ClientService _clientService;
    private readonly AuthService _authService;
    private readonly UpdateService _updateService;
    /// <summary>
    /// These three flags are plain bools that the pipe handlers write and the update callbacks
    /// read, so their values are set one field at a time.
    /// </summary>
    private bool _serviceConnected;
    private bool _isLoggedIn;
    private bool _clientOn;
    /// <summary>
    /// 0 means idle and 1 means an install is running; it is an int rather than a bool so that
    /// Interlocked.CompareExchange can claim it atomically.
    /// </summary>
    private int _isInstalling; // Thread-safe flag using Interlocked
    /// <summary>
    /// Set once in the constructor and never changed, so a change to the registry policy only takes
    /// effect when the service is restarted.
    /// </summary>
    private readonly bool _autoUpdateEnabled;

    /// <summary>
    /// Raised when the module wants to notify the client about an event or state change.
    /// The host is responsible for sending the message over IPC and augmenting with
    /// a unified webApiToken argument (issue-token / no-such-token based on auth state).
    /// </summary>
    public event Func<ServiceModuleMessageEventArgs, Task>? OnSendResponse;

    /// <summary>
    /// The handlers are wired and AutoUpdateEnabled is pushed to PeriodicCheck here, before
    /// Initialize, so the first check that Initialize triggers already sees both.
    /// </summary>
    public ServiceModule(
        Logger logger,
        APIClient apiClient,
        ClientService clientService,
        AuthService authService,
        UpdateService updateService)
    {
        _logger = logger;
        _apiClient = apiClient;
        _clientService = clientService;
        _authService = authService;
        _updateService = updateService;
        _serviceConnected = false;
        _isLoggedIn = false;
        _clientOn = false;
        _isInstalling = 0;

        // Read AUTO_UPDATES from registry (issue #303)
        _autoUpdateEnabled = CheckAutoUpdateRegistry();

        // Subscribe to PeriodicCheck events
        WireUpPeriodicCheckEvents();

        // Pass AutoUpdateEnabled to PeriodicCheck
        _updateService.PeriodicCheck.AutoUpdateEnabled = _autoUpdateEnabled;
    }

    /// <summary>
    /// Initialize after pipes are wired up. This triggers update check if due.
    /// </summary>
    public void Initialize()
    {
        // Set OS version for AutoUpdater's User-Agent (issue #316)
        // Must be set before TriggerCheckIfDue() so the UpdateService has access to version info
        var osVersion = _clientService.GetVersion();
        // This must run before _updateService.Initialize(), because that call may fire a due check
        // whose User-Agent needs the OS version.
        _updateService.SetOsVersion(osVersion);

        _updateService.Initialize();
    }

    /// <summary>
    /// Shutdown cleanly
    /// </summary>
    public void Shutdown()
    {
        _updateService.Shutdown();
    }

    /// <summary>
    /// Wire up event handlers to forward PeriodicCheck events via IPC
    /// </summary>
    private void WireUpPeriodicCheckEvents()
    {
        var periodicCheck = _updateService.PeriodicCheck;

        // Every handler returns a completed task synchronously; SendResponse does not await the
        // host, so a slow pipe never holds up PeriodicCheck.
        periodicCheck.OnCheckStarted += (args) =>
        {
            // Send 'checking-update' event only for manual checks
            if (args.Context.Trigger == CheckTrigger.Manual && _serviceConnected)
            {
                SendResponse(UpdaterEvent.checkingUpdate.ToMessageString());
            }
            return Task.CompletedTask;
        };

        periodicCheck.OnManifestReceived += (args) =>
        {
            if (_serviceConnected)
            {
                // A manifest without a version is still reported, as "unknown", so the UI always
                // gets a value.
                var version = args.Manifest.Version ?? "unknown";

                bool isManual = args.Context.Trigger == CheckTrigger.Manual;
                // Booleans go over the pipe in lowercase ("true"/"false") because that is what the
                // message arguments expect; the same conversion is used throughout.
                string autoUpdateEnabledStr = _autoUpdateEnabled.ToString().ToLower();
                _logger.Info($"Update found: {version}, manual: {isManual}, forced: {args.Context.IsForcedUpdate}, autoUpdateEnabled: {autoUpdateEnabledStr}");
                SendResponse(UpdaterEvent.updateFound.BuildMessage(version, isManual.ToString().ToLower(), args.Context.IsForcedUpdate.ToString().ToLower(), autoUpdateEnabledStr));
            }
            return Task.CompletedTask;
        };

        periodicCheck.OnDownloadCompleted += (args) =>
        {
            if (_serviceConnected)
            {
                var manifestJson = JsonSerializer.Serialize(args.Manifest);
                bool isManual = args.Context.Trigger == CheckTrigger.Manual;

                // If user is logged out, immediately install without waiting for periodic check
                // When user logs out, any pending update should be installed as soon as possible
                if (!_isLoggedIn)
                {
                    _logger.Info("Triggering immediate installation: " + args.Manifest.Version + " (user logged out)");
                    // Because _isLoggedIn is false here, isBlockedByClient in
                    // PerformUpdateInstallation is false even when this is not a forced update.
                    HandleInstallUpdate(args.Context.IsForcedUpdate);
                    return Task.CompletedTask;
                }

                _logger.Info($"Update ready: {args.Manifest.Version}, manual: {isManual}, forced: {args.Context.IsForcedUpdate}");
                SendResponse(UpdaterEvent.updateReady.BuildMessage(
                    manifestJson,
                    isManual.ToString().ToLower(),
                    args.Context.IsForcedUpdate.ToString().ToLower()));
            }
            return Task.CompletedTask;
        };

        periodicCheck.OnInstallStarting += (args) =>
        {
            // Send 'forced-update' event when forced update installation is starting
            if (args.Context.IsForcedUpdate && _serviceConnected)
            {
                // A pending update can exist without a stored manifest, so an empty JSON object is
                // sent instead of null.
                var manifestJson = args.PendingUpdate.Manifest != null
                    ? JsonSerializer.Serialize(args.PendingUpdate.Manifest)
                    : "{}";
                SendResponse(UpdaterEvent.forceInstallUpdate.BuildMessage(manifestJson));
            }
            return Task.CompletedTask;
        };

        periodicCheck.OnInstallCompleted += (args) =>
        {
            _logger.Debug($"OnInstallCompleted event received (success: {args.Result.Success}, serviceConnected: {_serviceConnected})");
            // Note: update-failure and user notification already sent by PerformUpdateInstallation
            return Task.CompletedTask;
        };

        periodicCheck.OnForcedInstallRequested += (pendingUpdate) =>
        {
            // PeriodicCheck decided to install a forced update
            // IMPORTANT: Don't call UpdateService.InstallPendingUpdateAsync() directly!
            // Route through PerformUpdateInstallation() to ensure registry check and race condition protection
            _logger.Info($"Forced install requested for version {pendingUpdate.Version} - routing through PerformUpdateInstallation");
            // manual stays false, but forceInstall=true skips the client-running block. The
            // registry policy and the single-install guard still apply.
            HandleInstallUpdate(forceInstall: true);
            return Task.CompletedTask;
        };

        periodicCheck.OnNoUpdate += (args) =>
        {
            // Only send manual checks to UI (don't spam on periodic checks)
            if (args.Context.Trigger == CheckTrigger.Manual && _serviceConnected)
            {
                SendResponse(UpdaterEvent.noUpdate.ToMessageString());
            }
            return Task.CompletedTask;
        };

        periodicCheck.OnError += (args) =>
        {
            // Don't send NotFound errors as update-failure (like original service)
            if (_serviceConnected && args.ErrorType != UpdateCheckErrorType.NotFound)
            {
                // Only notify for errors if:
                // 1. Client is ON + user is logged in (don't bother users when they are not logged in), OR
                // 2. Manual check (user explicitly requested update)
                // ClientNotLoggedIn, ClientNotConnected and UpdatesDisabled are normal controlled states, not real errors
                bool isControlledState = args.ErrorType == UpdateCheckErrorType.ClientNotLoggedIn ||
                                         args.ErrorType == UpdateCheckErrorType.ClientNotConnected ||
                                         args.ErrorType == UpdateCheckErrorType.UpdatesDisabled;

                if (!isControlledState)
                {
                    // Periodic-check failures reach the user only while the client is on; a manual
                    // check always reports them.
                    bool isUserFacingAlert = _clientOn || args.Context.Trigger == CheckTrigger.Manual;

                    if (isUserFacingAlert)
                    {
                        // Any error type other than these three is reported to the UI only as
                        // "unknown-error".
                        var errorType = args.ErrorType switch
                        {
                            UpdateCheckErrorType.InsufficientDiskSpace => "insufficient-disk-space",
                            UpdateCheckErrorType.ChecksumVerificationFailed => "checksum-verification-failed",
                            UpdateCheckErrorType.SignatureVerificationFailed => "signature-verification-failed",
                            _ => "unknown-error"
                        };
                        SendResponse(UpdaterEvent.updateError.BuildMessage(errorType));
                    }
                }
            }
            return Task.CompletedTask;
        };

    }

    public void SetServiceConnected(bool connected)
    {
        _serviceConnected = connected;
    }

    public void SetIsLoggedIn(bool isLoggedIn)
    {
        _isLoggedIn = isLoggedIn;
        // Logout goes through HandleLogout, which sets the field directly and does not call this
        // method, so _updateService.SetIsLoggedIn(false) is not called on that path.
        _updateService.SetIsLoggedIn(isLoggedIn);
    }

    /// <summary>
    /// The header is set before the UUID is persisted, so requests that follow carry the new UUID
    /// even if the write to storage fails.
    /// </summary>
    public void SetDeviceUUID(string deviceUUID)
    {
        // Set API headers immediately for all subsequent API calls
        _apiClient.SetHeaderInformations(deviceUUID);
        // Persist to storage for future use
        _clientService.SetDeviceUUID(deviceUUID);
    }

    public void SetClientConnected(bool connected)
    {
        _clientOn = connected;

        // Only the transition to connected is forwarded to the update service; a disconnect only
        // clears the flag.
        if (_clientOn)
        {
            // Client connection detected - updater is now running
            _updateService.OnClientConnected();
        }
    }

    public void HandleGetUpdate()
    {
        _updateService.TriggerCheckIfDue();
    }

    public void HandleManualCheckUpdate()
    {
        _logger.Info("Manual check for updates requested by user");

        // Clear failed pending updates before checking (Issue #298)
        if (_updateService.ClearFailedPendingUpdateIfNeeded())
        {
            _logger.Info("Cleared failed pending update, proceeding with fresh check");
        }

        var pendingUpdate = _updateService.GetPendingUpdate();
        if (pendingUpdate != null)
        {
            _logger.Debug("Existing pending update found: " + pendingUpdate.Version);
            // Show the already-downloaded pending update as ready to install
            if (_serviceConnected)
            {
                var manifestJson = pendingUpdate.Manifest != null
                    ? JsonSerializer.Serialize(pendingUpdate.Manifest)
                    : "{}";
                bool isForcedDue = pendingUpdate.IsForcedUpdateDue();
                // The "true" argument marks this as manual. Forced means the pending update's
                // deadline has already passed, not merely that it has one.
                SendResponse(UpdaterEvent.updateReady.BuildMessage(manifestJson, "true", isForcedDue.ToString().ToLower()));
            }
        }
        else
        {
            _updateService.TriggerManualCheck();
        }
    }

    public void HandleInstallUpdate(bool forceInstall = false, bool manual = false)
    {
        // Run installation asynchronously to keep pipe buffer free for incoming messages
        // This prevents pipe blocking and deadlocks during long-running installations
        _ = Task.Run(async () =>
        {
            try
            {
                await PerformUpdateInstallation(forceInstall, manual);
            }
            catch (Exception ex)
            {
                _logger.Warn("Background installation task failed: " + ex.Message);
            }
        });
    }

    public void HandleLogin(AccessToken accessToken)
    {
        _authService.LogIn(accessToken);
        SetIsLoggedIn(true);
        _updateService.OnLogin();
    }

    public void HandleLogout()
    {
        _authService.LogOut();
        // The flag is cleared directly, so _updateService.SetIsLoggedIn is not called; the update
        // service gets OnLogout instead.
        _isLoggedIn = false;
        _updateService.OnLogout();
    }

    public void HandleIssueToken(AccessToken accessToken)
    {
        // Client sends "issueToken" with access: "noSuchToken" string (unchanged legacy protocol)
        if (accessToken.Token == "noSuchToken")
        {
            SetIsLoggedIn(false);
            _updateService.OnTokenIssued(false);
            return;
        }

        _authService.LogIn(accessToken);
        SetIsLoggedIn(true);
        _updateService.OnTokenIssued(true);
    }

    /// <summary>
    /// Perform actual installation of pending updates
    /// </summary>
    private async Task PerformUpdateInstallation(bool forceInstall = false, bool manual = false)
    {
        _logger.Info($"Performing update installation (forced: {forceInstall}, manual: {manual}, loggedIn: {_isLoggedIn}, clientOn: {_clientOn})");

        // Prevent concurrent installation attempts (thread-safe using Interlocked)
        if (Interlocked.CompareExchange(ref _isInstalling, 1, 0) != 0)
        {
            _logger.Info("Installation already in progress, skipping duplicate request");
            return;
        }

        try
        {
            // Check AUTO_UPDATES registry setting before any installation
            if (!_autoUpdateEnabled)
            {
                _logger.Warn("Update installation blocked - AUTO_UPDATES disabled via registry");
                // Don't send update-failure - AUTO_UPDATES disabled is a user policy, not an error (issue #303)
                return;
            }

            // Check for blocking conditions (for non-forced updates)
            bool isBlockedByClient = _clientOn && !forceInstall && _isLoggedIn && !manual;
            if (isBlockedByClient)
            {
                _logger.Warn("Client running with logged-in user - installation postponed until client closes or user confirms");
                // Don't send update-failure - PostponeAndRescheduleCheck already sends update-postponed (issue #303)
                return;
            }

            var pendingUpdate = _updateService.GetPendingUpdate();
            if (pendingUpdate == null)
            {
                _logger.Warn("No pending update found - cannot install");
                // This is not a failure scenario - no pending update means no update needs to be installed
                // Don't send update-failure with unknown-error (it's not a real error)
                return;
            }

            _logger.Info("Installing update version " + pendingUpdate.Version);

            // Use UpdateService for installation (all logic is delegated there)
            var result = await _updateService.InstallPendingUpdateAsync();

            if (result.Success)
            {
                _logger.Info("Installation completed successfully");
                // The UpdateSucceed message below is sent only through SendResponse, which this
                // flag does not gate, so setting it has no effect on that send.
                _serviceConnected = true;
                _apiClient.RefreshAppVersion();

                // Send update-succeed message to Electron (modern protocol support)
                SendResponse(UpdaterEvent.installationCompleted.ToMessageString());

                // Note: Cannot send update-reboot-request after installation as service will be replaced
                // The new service will trigger initial check on startup which will detect successful update
                // Electron client should detect service version change and show reboot prompt

                return; // Success - installation complete
            }

            // Only for failed installation: log detailed error and send failure notifications
            _logger.Warn("Installation failed: " + result.ErrorMessage);
            // The app version is refreshed on failure as well, because a failed install may still
            // have changed the installed version.
            _apiClient.RefreshAppVersion();

            // Determine the specific error type for notification
            var errorType = GetInstallationErrorCode(result.FailureType);

            // Notify update failed with specific error type
            SendResponse(UpdaterEvent.updateError.BuildMessage(errorType));

            // Send update completion status for authenticated users
            // NOTE: Only send update-failure message on actual installation failure (not during download)
            // This prevents "failed" status from being sent during normal update flow
            SendResponse(UpdaterEvent.installationFailed.BuildMessage(result.ErrorMessage ?? "Unknown error"));
        }
        catch (Exception ex)
        {
            _logger.Warn("Update installation failed: " + ex.Message);
            // Unlike the result-failure path above, these messages are sent only while the pipe is
            // connected.
            if (_serviceConnected)
            {
                // Exception during installation = signature verification failed
                SendResponse(UpdaterEvent.updateError.BuildMessage("signature-verification-failed"));
                SendResponse(UpdaterEvent.installationFailed.BuildMessage(ex.Message));
            }
        }
        finally
        {
            // Always release installation lock
            Interlocked.Exchange(ref _isInstalling, 0);
        }
    }

    private void SendResponse(string message)
    {
        // The handler's returned Task is neither awaited nor observed, so a failing send does not
        // reach this caller.
        OnSendResponse?.Invoke(new ServiceModuleMessageEventArgs("sendResponse", new[] { message }));
    }

    private string GetInstallationErrorCode(InstallationFailureType failureType)
    {
        // Failure types with no entry here are all reported as "installation-error".
        return failureType switch
        {
            InstallationFailureType.CodeSigningVerificationFailure => "signature-verification-failed",
            InstallationFailureType.MsiExecutionFailure => "msi-execution-failed",
            InstallationFailureType.VersionVerificationFailure => "version-verification-failed",
            InstallationFailureType.InstallationCancelled => "installation-cancelled",
            InstallationFailureType.InstallationTimeout => "installation-timeout",
            InstallationFailureType.SystemShutdown => "system-shutdown",
            InstallationFailureType.ServiceRestartFailure => "service-restart-failed",
            _ => "installation-error"
        };
    }

    /// <summary>
    /// Check AUTO_UPDATES registry setting (issue #303)
    /// Returns true if AUTO_UPDATES is enabled, false if disabled
    /// </summary>
    private bool CheckAutoUpdateRegistry()
    {
        try
        {
            // Try 64-bit registry first (primary path)
            using var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TordeTra\TordeTra");
            if (regKey != null)
            {
                var value = regKey.GetValue("AutoUpdates");
                if (value != null)
                {
                    var strValue = value.ToString()?.ToLower() ?? "";
                    // Only "false" and "0" (in any case) disable updates; any other value,
                    // including an empty string or "no", counts as enabled. For example, DWORD 0
                    // gives "0", which disables; DWORD 2 gives "2", which enables.
                    bool isEnabled = strValue != "false" && strValue != "0";
                    _logger.Debug($"AutoUpdates registry value: {strValue} (enabled: {isEnabled})");
                    return isEnabled;
                }
            }

            // Fallback to 32-bit registry path (for 64-bit systems with 32-bit client)
            using var wow6432Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\TordeTra\TordeTra");
            if (wow6432Key != null)
            {
                var value = wow6432Key.GetValue("AutoUpdates");
                if (value != null)
                {
                    var strValue = value.ToString()?.ToLower() ?? "";
                    bool isEnabled = strValue != "false" && strValue != "0";
                    _logger.Debug($"AutoUpdates registry value (Wow6432Node): {strValue} (enabled: {isEnabled})");
                    return isEnabled;
                }
            }

            // If registry value not found, default to enabled
            _logger.Debug("AutoUpdates registry value not found - defaulting to enabled");
            return true;
        }
        catch (Exception ex)
        {
            // If registry read fails, default to enabled
            _logger.Warn($"Error reading AutoUpdates registry: {ex.Message} - defaulting to enabled");
            // A failed registry read leaves auto-updates on, the same as a missing key.
            return true;
        }
    }
}
