/*
 * Connects the periodic update check to the web API and to the service, and runs installs. The
 * constructor gives GetUpdateDataAsync to PeriodicCheck as its data provider, and that method
 * turns API exceptions into error types. Service events reset the check period with a trigger, and
 * the login state and OS version are kept for the next request. InstallPendingUpdateAsync pauses
 * checks, prepares the machine and records each attempt and its outcome on the pending update in
 * the repository. CheckForInterruptedInstallation settles an attempt that never recorded an
 * outcome. The two volatile flags are written by event handlers and read on the check path.
 */
using System.Diagnostics;
using TordeTra.Shared;
using TordeTra.Shared.API.Models;
using TordeTra.Shared.Models;
using MitaZo.TordeTra.Main;
using MitaZo.TordeTra.Main.Storage.Models;
using MitaZo.TordeTra.Update.Boundary;
using MitaZo.TordeTra.Update.Domain;
using MitaZo.TordeTra.Update.Domain.Models;

namespace MitaZo.TordeTra.Update.Service;

/// <summary>
/// Feeds PeriodicCheck with update data from the API, turns the service's events into check
/// triggers, and runs installs with their preparation and bookkeeping.
/// </summary>
public class UpdateService
{
    private readonly Logger _logger;
    private readonly WebApiUpdateClient _webApiUpdateClient;
    private readonly UpdaterRepository _updaterRepository;
    private readonly ServiceSender _serviceSender;
    private readonly ServiceProcessManager _serviceProcessManager;
    private readonly ExecutionBlocker _executionBlocker;
    private readonly NsisUninstallGuard _nsisUninstallGuard;
    /// <summary>
    /// Volatile because event handlers write it while the check path reads it. It is sent with each
    /// update request. OnLogout clears it without triggering a check.
    /// </summary>
    private volatile bool _isLoggedIn;
    /// <summary>
    /// Set only after a check has asked the service for a new token. OnTokenIssued acts only while
    /// it is set, so a token sent for any other reason triggers no check.
    /// </summary>
    private volatile bool _tokenRequested;
    /// <summary>
    /// Stays empty until SetOsVersion is called, and is passed to the API as it is.
    /// </summary>
    private string _osVersion = "";

    public PeriodicCheck PeriodicCheck { get; }

    public UpdateService(Logger logger, WebApiUpdateClient webApiUpdateClient, UpdaterRepository updaterRepository,
        ServiceSender serviceSender, ServiceProcessManager serviceProcessManager, PeriodicCheck periodicCheck,
        ExecutionBlocker executionBlocker, NsisUninstallGuard nsisUninstallGuard)
    {
        _logger = logger;
        _webApiUpdateClient = webApiUpdateClient;
        _updaterRepository = updaterRepository;
        _serviceSender = serviceSender;
        _serviceProcessManager = serviceProcessManager;
        PeriodicCheck = periodicCheck;
        _executionBlocker = executionBlocker;
        _nsisUninstallGuard = nsisUninstallGuard;

        // Registered in the constructor, so the provider is already in place when Initialize
        // starts the loop.
        PeriodicCheck.SetUpdateDataProvider(GetUpdateDataAsync);
    }

    public void SetOsVersion(string osVersion)
    {
        _osVersion = osVersion;
    }

    public void Initialize()
    {
        PeriodicCheck.Start();
        // Runs right after Start, so a check that is already due runs at startup.
        PeriodicCheck.RunIfDue();
    }

    public void Shutdown()
    {
        PeriodicCheck.Stop();
    }

    public void SetIsLoggedIn(bool isLoggedIn)
    {
        _isLoggedIn = isLoggedIn;
    }

    public void OnLogin()
    {
        PeriodicCheck.ResetPeriod(CheckTrigger.Login);
    }

    public void OnLogout()
    {
        _isLoggedIn = false;
    }

    public void OnClientConnected()
    {
        PeriodicCheck.ResetPeriod(CheckTrigger.ClientStart);
    }

    public void TriggerCheckIfDue()
    {
        PeriodicCheck.RunIfDue();
    }

    /// <summary>
    /// Runs beside the periodic loop, so that it can supersede a download in progress.
    /// </summary>
    public void TriggerManualCheck()
    {
        // The caller returns at once. Because no one awaits the task, its exceptions are caught
        // and logged inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                await PeriodicCheck.PerformFullCycleAsync(CheckTrigger.Manual);
            }
            catch (Exception ex)
            {
                _logger.Warn("Manual update check failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// A check that failed for want of a valid token runs again once the service has sent one.
    /// </summary>
    public void OnTokenIssued(bool hasToken)
    {
        if (!_tokenRequested)
            return;

        // Cleared before the reset, so one token request leads to at most one triggered check. If
        // hasToken is false, the flag is still cleared and no check runs.
        _tokenRequested = false;
        if (hasToken)
            PeriodicCheck.ResetPeriod(CheckTrigger.Login);
    }

    public PendingUpdate? GetPendingUpdate()
    {
        return _updaterRepository.GetPendingUpdate();
    }

    /// <summary>
    /// Drops a pending update whose install failed, with its download, so the next check fetches it
    /// anew.
    /// </summary>
    public bool ClearFailedPendingUpdateIfNeeded()
    {
        var pending = _updaterRepository.GetPendingUpdate();
        // A pending update counts as failed if it has a failure type other than None or any
        // failure message. Otherwise it is kept and false is returned.
        if (pending == null || (pending.LastFailureType == InstallationFailureType.None && pending.LastFailureMessage == null))
            return false;

        _logger.Info($"Clearing pending update {pending.Version} after failed install ({pending.LastFailureType})");
        _updaterRepository.ClearPendingUpdate();
        PeriodicCheck.CleanupDownloads();
        return true;
    }

    /// <summary>
    /// Asks the service to save the app's state, stops the client and installs the pending update,
    /// with checks paused meanwhile. The attempt and its outcome are recorded on the pending update.
    /// </summary>
    public async Task<InstallationResult> InstallPendingUpdateAsync()
    {
        var pending = _updaterRepository.GetPendingUpdate()
                      ?? throw new InvalidOperationException("No pending update available");

        _serviceSender.SendRespondToService(UpdaterEvent.getAppState.ToMessageString());
        // The matching Resume is in the finally block, so checks resume even when a later step
        // throws.
        PeriodicCheck.Pause();
        try
        {
            await PeriodicCheck.RaiseInstallStartingEventAsync(pending);
            try
            {
                // A failure here is only logged, and the install goes on.
                await _nsisUninstallGuard.RemoveLegacyNsisInstallationAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.Warn($"NSIS sweep before install failed: {ex.Message}");
            }

            await _serviceProcessManager.StopTordeTraComponentsAsync();

            // The attempt is counted and timestamped before installing. If the process dies
            // mid-install, CheckForInterruptedInstallation then finds an attempt with no outcome
            // recorded.
            pending.InstallAttemptCount++;
            pending.LastInstallAttempt = DateTime.UtcNow;
            _updaterRepository.SetPendingUpdate(pending);

            InstallationResult result;
            try
            {
                result = await PeriodicCheck.InstallPendingUpdateAsync();
            }
            catch (Exception ex)
            {
                // Code-signing failures keep their own type, and every other exception is recorded
                // as UnknownError. The exception is then rethrown, so the caller still sees it
                // while the saved record stays.
                RecordFailure(pending, ex is CodeSigningVerificationException
                    ? InstallationFailureType.CodeSigningVerificationFailure
                    : InstallationFailureType.UnknownError, ex.Message);
                throw;
            }

            if (result.Success)
            {
                // Success removes the pending record and its downloads. A failure keeps both so
                // the attempt can be inspected or cleared later.
                _updaterRepository.ClearPendingUpdate();
                PeriodicCheck.CleanupDownloads();
            }
            else
            {
                RecordFailure(pending, result.FailureType, result.ErrorMessage);
            }

            return result;
        }
        finally
        {
            PeriodicCheck.Resume();
        }
    }

    /// <summary>
    /// An install that was started but has no outcome was interrupted: the installed version tells
    /// whether it went through. A client block left behind is removed.
    /// </summary>
    public void CheckForInterruptedInstallation()
    {
        var pending = _updaterRepository.GetPendingUpdate();
        // Returns early, and leaves the execution block alone, when there is no pending update, no
        // recorded attempt, or an outcome already recorded.
        if (pending?.LastInstallAttempt == null || pending.LastFailureType != InstallationFailureType.None ||
            pending.LastFailureMessage != null)
            return;

        var installedVersion = GetInstalledVersion();
        if (installedVersion == pending.Version)
        {
            _logger.Info($"Interrupted installation of {pending.Version} had completed");
            _updaterRepository.ClearPendingUpdate();
            PeriodicCheck.CleanupDownloads();
        }
        else
        {
            _logger.Warn($"Installation of {pending.Version} was interrupted (installed: {installedVersion})");
            RecordFailure(pending, InstallationFailureType.UnknownError, "Installation was interrupted");
        }

        // Reached from both branches.
        _executionBlocker.Unblock();
    }

    private void RecordFailure(PendingUpdate pending, InstallationFailureType failureType, string? message)
    {
        pending.LastFailureType = failureType;
        // A null message is stored as "Unknown error", so every recorded failure has a message and
        // ClearFailedPendingUpdateIfNeeded treats it as failed.
        pending.LastFailureMessage = message ?? "Unknown error";
        _updaterRepository.SetPendingUpdate(pending);
    }

    /// <summary>
    /// The file version of the nearest TordeTra.exe above the service's folder.
    /// </summary>
    private static string? GetInstalledVersion()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Starts at the base directory itself, then walks up through its parents. Returns null
        // when no folder on the way holds TordeTra.exe.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "TordeTra.exe")))
            dir = dir.Parent;
        return dir == null ? null : FileVersionInfo.GetVersionInfo(Path.Combine(dir.FullName, "TordeTra.exe")).FileVersion;
    }

    private async Task<(UpdateApp? Data, UpdateCheckErrorType? ErrorType)> GetUpdateDataAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Uses "production" when no channel is stored.
            var channel = _updaterRepository.GetChannel() ?? "production";
            return (await _webApiUpdateClient.CheckForUpdates(channel, _isLoggedIn, _osVersion), null);
        }
        catch (ResourceNotFoundException)
        {
            // Each catch maps one kind of failure to an error type that PeriodicCheck receives
            // instead of an exception.
            return (null, UpdateCheckErrorType.NotFound);
        }
        catch (Exception ex) when (ex is AccessTokenNotFoundException or AccessTokenExpiredException)
        {
            // The service answers with issueToken, which runs the check again
            _logger.Info("Update check needs a new token: " + ex.Message);
            // Set before the request is sent, so a quick issueToken reply already finds the flag
            // set.
            _tokenRequested = true;
            _serviceSender.SendRespondToService(UpdaterEvent.issueNewToken.ToMessageString());
            return (null, UpdateCheckErrorType.TokenExpired);
        }
        catch (DeviceUUIDIsNullException)
        {
            // The service sends the device UUID once it connects
            _logger.Info("Update check waits for the device UUID");
            // Returned without asking the service for anything.
            return (null, UpdateCheckErrorType.ConnectionRequired);
        }
        catch (NetworkException ex)
        {
            _logger.Warn("Update check failed: " + ex.Message);
            return (null, UpdateCheckErrorType.NetworkError);
        }
        catch (Exception ex)
        {
            // Any exception not matched above is reported as ServerError.
            _logger.Warn("Update check failed: " + ex.Message);
            return (null, UpdateCheckErrorType.ServerError);
        }
    }
}
