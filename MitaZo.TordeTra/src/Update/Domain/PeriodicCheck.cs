/*
 * Runs update checks on a background timer. Each check gets update data from a provider delegate,
 * verifies a manifest, downloads and checksum-checks the installer, and stores it as a pending
 * update, raising events at each stage. Start launches RunPeriodicLoopAsync, which waits in
 * WaitForNextCheckAsync until the interval since _lastCheckTime has passed or a trigger is
 * pending, then calls PerformFullCycleAsync. ResetPeriod and RunIfDue only change state and
 * release the _wake semaphore; all timing is decided in the loop. _checkLock lets one cycle run at
 * a time, and a manual trigger that arrives during a download may cancel it through the CycleState
 * guarded by _cycleLock. Transient failures shorten the next wait to a retry delay.
 */
using MitaZo.TordeTra.Main.Storage.Models;
using MitaZo.TordeTra.Update.Boundary;
using MitaZo.TordeTra.Update.Domain.Models;
using TordeTra.Shared;
using TordeTra.Shared.Models;
using System.Globalization;

namespace MitaZo.TordeTra.Update.Domain;

public class PeriodicCheck
{
    private readonly Logger _logger;
    private readonly ManifestGetter _manifestGetter;
    private readonly DownloadManager _downloadManager;
    private readonly InstallerManager _installerManager;
    private readonly UpdaterRepository _updaterRepository;
    private readonly IntegrityVerifier _integrityVerifier;
    /// <summary>
    /// Base time between checks, 24 hours unless the constructor is given one. It is used when no
    /// transient failures are counted, and again once the count reaches
    /// MaxConsecutiveTransientFailures.
    /// </summary>
    private readonly TimeSpan _checkInterval;

    /// <summary>
    /// Once this many transient failures in a row are counted, CurrentInterval goes back to the
    /// full check interval instead of the 60-minute retry delay.
    /// </summary>
    private const int MaxConsecutiveTransientFailures = 24;

    /// <summary>
    /// ResetPeriod drops a non-Login trigger that repeats within this window of that same trigger's
    /// last accepted reset.
    /// </summary>
    private static readonly TimeSpan MinResetInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Caps each semaphore wait so the deadline is recomputed at least every five minutes, even if
    /// nothing calls Wake.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Indexed by the failure count minus one, limited to the last entry. Counts 1 and 2 give 5 and
    /// 15 minutes, and counts 3 to 23 all give 60 minutes. From 24 on, the full interval applies
    /// again.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(60)
    ];

    /// <summary>
    /// Transient failures since the last conclusive check. MarkCheckCompleted and ResetPeriod set
    /// it back to zero, and ScheduleRetry increments it.
    /// </summary>
    private int _consecutiveTransientFailures;

    /// <summary>
    /// Written by Start, Stop, Pause and Resume, and read by the loop on another thread.
    /// </summary>
    private volatile bool _isRunning;
    private volatile bool _isPaused;
    /// <summary>
    /// A new source is created on every Start. Stop cancels it, and the loop it started keeps that
    /// token.
    /// </summary>
    private CancellationTokenSource? _shutdownCts;
    private Task? _periodicTask;
    /// <summary>
    /// Base for the next deadline. MinValue makes the remaining wait negative, so the loop runs a
    /// check at once; that is the initial state and what ResetPeriod restores.
    /// </summary>
    private DateTime _lastCheckTime = DateTime.MinValue;
    /// <summary>
    /// Context of the running cycle, null between cycles. The install methods reuse it so their
    /// events carry the cycle's trigger.
    /// </summary>
    private CheckContext? _currentCheck;
    /// <summary>
    /// Time of the last accepted reset per trigger kind. Dropped triggers do not update it, so the
    /// throttle window is measured from the last accepted one.
    /// </summary>
    private readonly Dictionary<CheckTrigger, DateTime> _lastResetTimes = new();

    /// <summary>
    /// Binary wake signal with a maximum count of one. Several wakes before the loop waits collapse
    /// into a single release.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Held for a whole cycle, whether the loop or an outside caller of PerformFullCycleAsync
    /// started it.
    /// </summary>
    private readonly SemaphoreSlim _checkLock = new(1, 1);
    /// <summary>
    /// Guards _currentCycle, which holds the running cycle's token source, phase, channel and
    /// version for cancellation decisions.
    /// </summary>
    private readonly object _cycleLock = new();
    private CycleState? _currentCycle;

    /// <summary>
    /// Set by ResetPeriod and consumed by the loop. A second accepted trigger before the loop runs
    /// replaces the first.
    /// </summary>
    private CheckTrigger? _pendingTrigger;

    /// <summary>
    /// The provider returns either update data or an error type. Without one, a cycle can only run
    /// from a preloaded manifest.
    /// </summary>
    private Func<CancellationToken, Task<(UpdateApp? Data, UpdateCheckErrorType? ErrorType)>>? _updateDataProvider;

    /// <summary>
    /// When false, a cycle still fetches the manifest and raises OnManifestReceived, but it neither
    /// downloads nor reports an existing pending update.
    /// </summary>
    public bool AutoUpdateEnabled { get; set; } = true;

    /// <summary>
    /// Each handler is awaited through RaiseEventAsync, which logs handler exceptions so they never
    /// end a cycle.
    /// </summary>
    public event Func<CheckStartedEventArgs, Task>? OnCheckStarted;
    public event Func<ManifestReceivedEventArgs, Task>? OnManifestReceived;
    public event Func<DownloadCompletedEventArgs, Task>? OnDownloadCompleted;
    public event Func<InstallStartingEventArgs, Task>? OnInstallStarting;
    public event Func<PendingUpdate, Task>? OnForcedInstallRequested;
    public event Func<InstallCompletedEventArgs, Task>? OnInstallCompleted;
    public event Func<NoUpdateEventArgs, Task>? OnNoUpdate;
    public event Func<UpdateErrorEventArgs, Task>? OnError;

    public PeriodicCheck(
        Logger logger,
        ManifestGetter manifestGetter,
        DownloadManager downloadManager,
        InstallerManager installerManager,
        UpdaterRepository updaterRepository,
        IntegrityVerifier integrityVerifier,
        TimeSpan? checkInterval = null)
    {
        _logger = logger;
        _manifestGetter = manifestGetter;
        _downloadManager = downloadManager;
        _installerManager = installerManager;
        _updaterRepository = updaterRepository;
        _integrityVerifier = integrityVerifier;
        _checkInterval = checkInterval ?? TimeSpan.FromHours(24);
    }

    public void Start()
    {
        // A second Start while running does nothing; it does not start a second loop.
        if (_isRunning)
        {
            _logger.Debug("Periodic check already running");
            return;
        }

        _shutdownCts = new CancellationTokenSource();
        // Must be set before the loop starts, because the loop condition reads it and would
        // otherwise exit at once.
        _isRunning = true;
        // The task is not awaited. On the first Start, _lastCheckTime is MinValue, so the first
        // cycle begins on the caller's thread and runs there until its first await that does not
        // complete synchronously.
        _periodicTask = RunPeriodicLoopAsync(_shutdownCts.Token);
        _logger.Info($"Periodic check started (interval: {_checkInterval.TotalMinutes}m)");
    }

    public void Stop()
    {
        if (!_isRunning)
        {
            _logger.Debug("Periodic check not running");
            return;
        }

        // The loop sees this at its next iteration. The cancellation below ends any wait or
        // download in progress through the linked cycle token.
        _isRunning = false;

        // Cancel only signals the token. The loop ends on its own, and a later Start creates a
        // fresh source.
        try { _shutdownCts?.Cancel(); } catch (ObjectDisposedException) { }

        _logger.Info("Periodic check stopped");
    }

    public void Pause()
    {
        // The loop keeps waking but skips cycles, and ResetPeriod and RunIfDue ignore calls while
        // this is set.
        _isPaused = true;
        _logger.Debug("Periodic checks paused - update ready for installation");
    }

    public void Resume()
    {
        _isPaused = false;
        // Stamping the completion time means the next check comes a full interval after resuming,
        // not immediately. Any failure backoff is also cleared.
        MarkCheckCompleted();
        _logger.Debug("Periodic checks resumed");
    }

    public void ResetPeriod(CheckTrigger trigger)
    {
        // Triggers during a pause are discarded, not queued for after Resume.
        if (_isPaused)
        {
            _logger.Debug($"Ignored trigger {trigger} because periodic check is paused");
            return;
        }

        // login triggers are never throttled
        if (trigger != CheckTrigger.Login && _lastResetTimes.TryGetValue(trigger, out var lastReset))
        {
            // For example, a non-Login trigger repeated 10 seconds after its last accepted reset
            // is dropped.
            if (DateTime.UtcNow - lastReset < MinResetInterval)
            {
                _logger.Debug($"Throttled trigger {trigger} (last reset {(DateTime.UtcNow - lastReset).TotalSeconds:F0}s ago)");
                return;
            }
        }

        _logger.Debug($"Period reset: {trigger}");
        _lastResetTimes[trigger] = DateTime.UtcNow;
        _pendingTrigger = trigger; // credited with the source when the loop executes it
        _lastCheckTime = DateTime.MinValue; // cut any retry backoff short and rebase the interval timer
        // Clears the backoff, so if the triggered check fails transiently the retries start again
        // at 5 minutes.
        _consecutiveTransientFailures = 0;
        Wake();
    }

    public void RunIfDue()
    {
        // A pending trigger already guarantees the loop will run, so no extra wake is needed.
        if (_isPaused || _pendingTrigger.HasValue)
            return;

        // Uses CurrentInterval, so during backoff a retry becomes due well before the full
        // interval.
        if (DateTime.UtcNow - _lastCheckTime < CurrentInterval)
            return;

        _logger.Debug("Check is due - waking periodic loop");
        Wake();
    }

    private void Wake()
    {
        // SemaphoreFullException means a wake is already queued, so the extra release is ignored.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    public void SetUpdateDataProvider(Func<CancellationToken, Task<(UpdateApp? Data, UpdateCheckErrorType? ErrorType)>> provider)
    {
        // The next cycle that calls the provider uses whichever one is set then.
        _updateDataProvider = provider;
    }

    /// <summary>
    /// Runs the OnInstallStarting handlers for the given pending update.
    /// </summary>
    public async Task RaiseInstallStartingEventAsync(PendingUpdate pending)
    {
        // Inside a cycle, the cycle's own context is reused. Otherwise a Manual context is built
        // from the pending update, and IsForcedUpdate reflects whether its deadline has passed.
        var context = _currentCheck ?? new CheckContext
        {
            Trigger = CheckTrigger.Manual,
            StartedAt = DateTime.UtcNow,
            IsForcedUpdate = pending.IsForcedUpdateDue(),
            Version = pending.Version
        };

        await RaiseEventAsync(OnInstallStarting, new InstallStartingEventArgs
        {
            Context = context,
            PendingUpdate = pending
        });
    }

    /// <summary>
    /// Installs the pending update and raises OnInstallCompleted with the result.
    /// </summary>
    public async Task<InstallationResult> InstallPendingUpdateAsync(CancellationToken cancellationToken = default)
    {
        // Throws if nothing is stored, so callers should install only after a download has
        // completed.
        var pending = _updaterRepository.GetPendingUpdate()
            ?? throw new InvalidOperationException("No pending update available");

        var context = _currentCheck ?? new CheckContext
        {
            Trigger = CheckTrigger.Manual,
            StartedAt = DateTime.UtcNow,
            IsForcedUpdate = pending.IsForcedUpdateDue(),
            Version = pending.Version
        };

        // Exceptions from the installer propagate, and OnInstallCompleted is then not raised. A
        // returned result is reported whether or not it succeeded.
        var result = await _installerManager.InstallMsiAsync(pending, cancellationToken);

        await RaiseEventAsync(OnInstallCompleted, new InstallCompletedEventArgs
        {
            Context = context,
            Result = result
        });

        return result;
    }

    // ── internals ──

    private TimeSpan CurrentInterval => _consecutiveTransientFailures switch
    {
        0 => _checkInterval,
        < MaxConsecutiveTransientFailures => RetryDelays[Math.Min(_consecutiveTransientFailures, RetryDelays.Length) - 1],
        _ => _checkInterval
    };

    /// <summary>
    /// A conclusive outcome, so the next check waits the full interval.
    /// </summary>
    private void MarkCheckCompleted()
    {
        _lastCheckTime = DateTime.UtcNow;
        _consecutiveTransientFailures = 0;
    }

    private void MarkCheckFailed(UpdateCheckErrorType errorType)
    {
        // transient errors mean we never learned about / got the update, so retry soon;
        // definitive failures only change with a new manifest
        if (errorType is UpdateCheckErrorType.NetworkError
            or UpdateCheckErrorType.FileModified
            or UpdateCheckErrorType.ConnectionRequired
            or UpdateCheckErrorType.ServerError)
        {
            // For example, a third NetworkError in a row schedules a 60-minute retry.
            // InsufficientDiskSpace, ManifestVerificationFailed and ChecksumVerificationFailed
            // fall through and wait the full interval.
            ScheduleRetry(errorType.ToString());
            return;
        }

        MarkCheckCompleted();
    }

    private void ScheduleRetry(string reason)
    {
        // Stamps now as the base and increments the count. The log line therefore shows the delay
        // that will actually be waited.
        _lastCheckTime = DateTime.UtcNow;
        _consecutiveTransientFailures++;
        _logger.Info($"Update check retry in {CurrentInterval.TotalMinutes:F0}m ({reason})");
    }

    /// <summary>
    /// Single scheduling loop: executes a satisfied trigger whenever one is pending, otherwise
    /// waits from the last check timestamp until the next interval boundary (or an early reset).
    /// All timing decisions live here so callers only ever set state and wake the loop. The loop
    /// keeps the token of the Start that began it, so after a Stop it ends even if Start runs again.
    /// </summary>
    private async Task RunPeriodicLoopAsync(CancellationToken shutdownToken)
    {
        // After Stop, either condition ends the loop. A later Start cannot revive it, because this
        // token stays cancelled.
        while (_isRunning && !shutdownToken.IsCancellationRequested)
        {
            try
            {
                await WaitForNextCheckAsync(shutdownToken);

                if (_isPaused)
                {
                    _logger.Debug("Periodic check skipped - paused for installation");
                    // _lastCheckTime is unchanged while paused, so a due wait returns at once.
                    // This delay is the only thing pacing the loop, giving a poll every 2 seconds.
                    await Task.Delay(TimeSpan.FromSeconds(2), shutdownToken);
                    continue;
                }

                // A timer-driven check, with no trigger pending, runs as the enum's default value.
                var trigger = _pendingTrigger.GetValueOrDefault();
                // Cleared before the cycle, so a trigger that arrives during the cycle survives
                // and runs right after it.
                _pendingTrigger = null;

                var lastCheckBefore = _lastCheckTime;
                // The cycle reports no outcome, so success is judged by whether it moved
                // _lastCheckTime. For example, a non-manual trigger dropped because another caller
                // holds the lock leaves the time unchanged and gets a 5-minute retry.
                await PerformFullCycleAsync(trigger, shutdownToken);

                // the loop owns the reset timestamp: a cycle that never reached a conclusive
                // outcome (no data provider, lock contention, crash) must not silence the
                // scheduler for a full interval
                if (_lastCheckTime == lastCheckBefore && !_pendingTrigger.HasValue)
                    ScheduleRetry("cycle produced no result");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception counts as a transient failure for backoff.
                _logger.Warn($"Error in periodic check loop: {ex.Message}");
                ScheduleRetry("loop error");
            }
        }

        _logger.Warn($"Periodic check loop exited (isRunning: {_isRunning}, shutdownRequested: {shutdownToken.IsCancellationRequested})");
    }

    /// <summary>
    /// Sleeps until the interval elapses, a trigger arrives, or shutdown. The deadline is
    /// re-evaluated after every wake and each wait is capped at the tick interval.
    /// </summary>
    private async Task WaitForNextCheckAsync(CancellationToken shutdownToken)
    {
        var waitLogged = false;
        while (true)
        {
            if (_pendingTrigger.HasValue)
                return;

            // For example, with a 24-hour interval and the last check 23h50m ago, 10 minutes
            // remain. The wait below is capped at 5 minutes, and then this is recomputed to 5
            // minutes.
            var remaining = CurrentInterval - (DateTime.UtcNow - _lastCheckTime);
            if (remaining <= TimeSpan.Zero)
                return;

            if (!waitLogged)
            {
                _logger.Debug($"Next check in {remaining.TotalMinutes:F1}m");
                waitLogged = true;
            }

            // A timeout and a wake both just loop back to re-evaluate. Cancellation throws
            // OperationCanceledException up to the loop's catch.
            await _wake.WaitAsync(remaining < TickInterval ? remaining : TickInterval, shutdownToken);
        }
    }

    /// <summary>
    /// Public so callers outside the loop can run a check, which also counts against the
    /// single-cycle lock.
    /// </summary>
    public async Task PerformFullCycleAsync(
        CheckTrigger trigger,
        CancellationToken cancellationToken = default)
    {
        UpdateManifest? preloadedManifest = null;
        UpdateApp? preloadedUpdate = null;
        // A zero timeout only tries the lock; it never waits.
        if (!await _checkLock.WaitAsync(0, cancellationToken))
        {
            // only manual triggers may supersede a check that is already running
            if (trigger != CheckTrigger.Manual)
            {
                _logger.Debug($"Check already in progress, dropping trigger: {trigger}");
                return;
            }

            // The manifest is fetched without holding the lock so its channel and version can be
            // compared with the running cycle; it is then handed to the cycle, with the update data
            // it came with, so it is not fetched twice.
            (preloadedManifest, preloadedUpdate) = await FetchManifestForComparison(cancellationToken);
            // Any fetch failure, including no provider or no update, abandons the manual trigger
            // without raising events or touching backoff.
            if (preloadedManifest == null)
            {
                _logger.Debug($"Manifest fetch failed, aborting trigger: {trigger}");
                return;
            }
            // A missing channel counts as "production". The running cycle's channel and
            // TryRequestCancellation normalise the same way, so the comparisons match.
            var incomingChannel = preloadedManifest.Channel ?? "production";
            var incomingVersion = preloadedManifest.FullVersion;

            var (currentChannel, currentVersion) = GetCurrentCycleInfo();
            // The version is null when no cycle is tracked, or the running cycle has not yet
            // reached its manifest; in that case there is nothing to compare and the manual
            // trigger simply waits for the lock. A manifest may leave its channel unset.
            if (currentVersion != null)
            {
                var currentChannelNorm = string.IsNullOrEmpty(currentChannel)
                    ? "production"
                    : currentChannel;
                var sameChannel = currentChannelNorm.Equals(incomingChannel, StringComparison.OrdinalIgnoreCase);
                var sameVersion = (currentVersion ?? "").Equals(incomingVersion, StringComparison.OrdinalIgnoreCase);
                // The running cycle already handles this exact update, so it is not restarted.
                if (sameChannel && sameVersion)
                {
                    _logger.Debug($"Same update ({incomingChannel}@{incomingVersion}) already being processed, skipping");
                    return;
                }

                // Cancels only when the running cycle is in Downloading and differs. Otherwise the
                // manual trigger just queues behind the lock below.
                TryRequestCancellation(incomingChannel, incomingVersion);
            }

            // Waits without a timeout for the running cycle to finish or unwind. If this wait is
            // cancelled, the try below is never entered, so there is nothing to release.
            await _checkLock.WaitAsync(cancellationToken);
        }

        // The try begins only after the lock is held, so each Release matches one successful
        // acquire.
        try
        {
            await ExecuteCycleWithLock(trigger, cancellationToken, preloadedManifest, preloadedUpdate);
        }
        finally
        {
            _checkLock.Release();
        }
    }
    private async Task ExecuteCycleWithLock(
        CheckTrigger trigger,
        CancellationToken cancellationToken,
        UpdateManifest? preloadedManifest = null,
        UpdateApp? preloadedUpdate = null)
    {

        // Cancelled either by the caller's token or by a superseding manual trigger through
        // _currentCycle. It is disposed in the finally.
        var cycleCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        var context = new CheckContext
        {
            Trigger = trigger,
            StartedAt = DateTime.UtcNow
        };
        _currentCheck = context;

        try
        {
            lock (_cycleLock)
            {
                // The cycle starts in FetchingManifest, so TryRequestCancellation will not cancel
                // it until it reaches Downloading.
                _currentCycle = new CycleState
                {
                    Cts = cycleCts,
                    Phase = CyclePhase.FetchingManifest
                };
            }

            _logger.Info($"Starting update check (trigger: {trigger})");
            await RaiseEventAsync(OnCheckStarted, new CheckStartedEventArgs { Context = context });

            // A preloaded manifest has already been verified by FetchAndVerifyManifest, so the
            // provider and verification steps are skipped.
            UpdateManifest? manifest = preloadedManifest;
            UpdateApp? updateApp = preloadedUpdate;

            if (manifest == null)
            {
                if (_updateDataProvider == null)
                {
                    _logger.Warn("No update data provider configured");
                    // RaiseNoUpdate marks the check completed, so the next attempt waits the full
                    // interval.
                    await RaiseNoUpdate(context, "No update data provider");
                    return;
                }

                var (updateData, errorType) = await _updateDataProvider(cycleCts.Token);

                if (errorType.HasValue)
                {
                    await RaiseEventAsync(OnError, new UpdateErrorEventArgs
                    {
                        Context = context,
                        ErrorType = errorType.Value,
                        Message = $"Failed to check for updates: {errorType.Value}"
                    });
                    // OnError handlers run before the retry is scheduled. MarkCheckFailed then
                    // chooses between a short retry and the full interval.
                    MarkCheckFailed(errorType.Value);
                    return;
                }

                if (updateData == null || !updateData.UpdateAvailable || updateData.Data == null)
                {
                    _logger.Debug("No update available");
                    await RaiseNoUpdate(context, "No update available");
                    // An earlier pending update is removed when the server reports none, together
                    // with the download directory.
                    CleanupIfNoUpdate();
                    return;
                }

                updateApp = updateData;
                // Data is known to be non-null from the check above.
                manifest = await _manifestGetter.FetchAndVerifyManifest(updateApp.Data!);

                if (manifest == null)
                {
                    await RaiseEventAsync(OnError, new UpdateErrorEventArgs
                    {
                        Context = context,
                        ErrorType = UpdateCheckErrorType.ManifestVerificationFailed,
                        Message = "Manifest verification failed"
                    });
                    // Verification failure is not in the transient list, so this waits the full
                    // interval.
                    MarkCheckFailed(UpdateCheckErrorType.ManifestVerificationFailed);
                    return;
                }
            }

            // Recorded so a concurrent manual trigger can compare against it. FullVersion is used
            // for comparison and for the stored version, while the context gets manifest.Version.
            SetCycleInfo(manifest.Channel, manifest.FullVersion);
            context.Version = manifest.Version;

            // With a preloaded manifest, this reads the update data fetched along with it. If that
            // deadline has already passed, the context is flagged as forced.
            var forcedUpdateAfter = ParseForcedUpdateDate(updateApp?.Data?.ForcedUpdateAfter);
            context.IsForcedUpdate = forcedUpdateAfter.HasValue && DateTime.UtcNow >= forcedUpdateAfter.Value;

            // Returns false only when a matching pending update still verifies. Every other
            // outcome wipes the stored state and the download directory first.
            bool needsDownload = await ShouldDownloadUpdate(manifest);

            if (!needsDownload)
            {
                _logger.Debug("Reusing existing pending update v" + manifest.Version);
                // Marked before the auto-update check, so turning auto-update off still resets the
                // timer.
                MarkCheckCompleted();

                if (!AutoUpdateEnabled)
                {
                    _logger.Debug("Auto-update disabled via registry - skipping reuse path");
                    return;
                }

                // Read again to get the stored record, which may have been cleared since
                // ShouldDownloadUpdate ran.
                var existingPending = _updaterRepository.GetPendingUpdate();
                if (existingPending != null)
                {
                    // The deadline from the latest update data overwrites the stored one, so a
                    // moved or removed deadline takes effect without a new download.
                    existingPending.ForcedUpdateAfter = forcedUpdateAfter;
                    _updaterRepository.SetPendingUpdate(existingPending);

                    // The reuse path reports the stored file as a successful download, but
                    // OnManifestReceived is not raised on this path.
                    await RaiseEventAsync(OnDownloadCompleted, new DownloadCompletedEventArgs
                    {
                        Context = context,
                        Manifest = manifest,
                        Result = new DownloadResult
                        {
                            Success = true,
                            FilePath = existingPending.FilePath,
                            FileSize = existingPending.FileSize
                        }
                    });

                    await HandleInstallDecision(context, existingPending);
                }

                return;
            }

            // Raised before the auto-update check, so listeners learn of an update even when it
            // will not be downloaded.
            await RaiseEventAsync(OnManifestReceived, new ManifestReceivedEventArgs
            {
                Context = context,
                Manifest = manifest
            });

            if (!AutoUpdateEnabled)
            {
                _logger.Debug("Auto-update disabled via registry - skipping download");
                // reset the interval timer even though nothing was downloaded
                MarkCheckCompleted();
                return;
            }

            // From here until Installing, a manual trigger for a different channel or version can
            // cancel this cycle.
            SetCyclePhase(CyclePhase.Downloading);
            _logger.Info("Downloading update v" + manifest.Version);

            DownloadResult downloadResult;
            try
            {
                downloadResult = await _downloadManager.DownloadUpdateAsync(manifest, cycleCts.Token);
            }
            catch (OperationCanceledException) when (cycleCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                // the newer cycle owns the download directory now, so it is left untouched here
                _logger.Info("Download cancelled due to newer update available");
                return;
            }
            catch (InsufficientDiskSpaceException ex)
            {
                // Handlers receive the required and available byte counts joined by a semicolon.
                await RaiseEventAsync(OnError, new UpdateErrorEventArgs
                {
                    Context = context,
                    ErrorType = UpdateCheckErrorType.InsufficientDiskSpace,
                    Message = $"{ex.RequiredBytes};{ex.AvailableBytes}"
                });
                // Not in the transient list, so the next attempt waits the full interval.
                MarkCheckFailed(UpdateCheckErrorType.InsufficientDiskSpace);
                return;
            }
            // A download cancelled by Stop is no network error: it ends the cycle.
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Any other download exception counts as a network error and gets a short retry.
                await RaiseEventAsync(OnError, new UpdateErrorEventArgs
                {
                    Context = context,
                    ErrorType = UpdateCheckErrorType.NetworkError,
                    Message = ex.Message
                });
                MarkCheckFailed(UpdateCheckErrorType.NetworkError);
                return;
            }

            if (!downloadResult.Success)
            {
                await RaiseEventAsync(OnError, new UpdateErrorEventArgs
                {
                    Context = context,
                    ErrorType = UpdateCheckErrorType.NetworkError,
                    Message = downloadResult.ErrorMessage
                });
                // An unsuccessful result is treated like a thrown download error: transient, with
                // a short retry.
                MarkCheckFailed(UpdateCheckErrorType.NetworkError);
                return;
            }

            try
            {
                await _integrityVerifier.VerifyChecksumAsync(downloadResult.FilePath, manifest.Checksum);
            }
            catch (UpdateChecksumMismatchException ex)
            {
                _logger.Warn("Checksum verification failed: " + ex.Message);
                try
                {
                    // The file failed verification and is removed. A failure to delete is only
                    // logged.
                    File.Delete(downloadResult.FilePath);
                }
                catch (Exception deleteEx)
                {
                    _logger.Debug("Could not delete bad file: " + deleteEx.Message);
                }

                await RaiseEventAsync(OnError, new UpdateErrorEventArgs
                {
                    Context = context,
                    ErrorType = UpdateCheckErrorType.ChecksumVerificationFailed,
                    Message = ex.Message
                });
                // Not transient, so the next attempt waits the full interval.
                MarkCheckFailed(UpdateCheckErrorType.ChecksumVerificationFailed);
                return;
            }
            catch (UpdateVerificationException ex)
            {
                // A verification error that is not a mismatch gets the same cleanup and is
                // reported as ChecksumVerificationFailed.
                _logger.Warn("Checksum verification error: " + ex.Message);
                try
                {
                    File.Delete(downloadResult.FilePath);
                }
                catch (Exception deleteEx)
                {
                    _logger.Debug("Could not delete bad file: " + deleteEx.Message);
                }

                await RaiseEventAsync(OnError, new UpdateErrorEventArgs
                {
                    Context = context,
                    ErrorType = UpdateCheckErrorType.ChecksumVerificationFailed,
                    Message = ex.Message
                });
                MarkCheckFailed(UpdateCheckErrorType.ChecksumVerificationFailed);
                return;
            }
            // Past this point, TryRequestCancellation no longer cancels the cycle.
            SetCyclePhase(CyclePhase.Installing);
            MarkCheckCompleted();

            // IsChecksumValid is true because verification has just passed. The stored Version and
            // Manifest are what ShouldDownloadUpdate compares against on the next check.
            var pendingUpdate = new PendingUpdate
            {
                Version = manifest.FullVersion,
                IsChecksumValid = true,
                DownloadedAt = DateTime.UtcNow,
                FilePath = downloadResult.FilePath,
                FileSize = downloadResult.FileSize,
                Manifest = manifest,
                ForcedUpdateAfter = forcedUpdateAfter
            };

            // Stored before the event is raised, so handlers and InstallPendingUpdateAsync can
            // read it from the repository.
            _updaterRepository.SetPendingUpdate(pendingUpdate);

            await RaiseEventAsync(OnDownloadCompleted, new DownloadCompletedEventArgs
            {
                Context = context,
                Manifest = manifest,
                Result = downloadResult
            });

            _logger.Info($"Update ready: {manifest.Version}");

            await HandleInstallDecision(context, pendingUpdate);
        }
        catch (OperationCanceledException) when (cycleCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // superseded by a newer update
        }
        finally
        {
            // After this, the install methods build their own Manual context.
            _currentCheck = null;
            // _currentCycle is cleared under the lock before the token source is disposed, so
            // TryRequestCancellation either sees null or cancels before the dispose.
            lock (_cycleLock) { _currentCycle = null; }

            cycleCts.Dispose();
        }
    }

    private async Task HandleInstallDecision(CheckContext context, PendingUpdate pendingUpdate)
    {
        // Nothing happens when the deadline has not passed or there is none; installation is then
        // left to other callers of InstallPendingUpdateAsync.
        if (pendingUpdate.IsForcedUpdateDue())
        {
            _logger.Info("Forced update deadline reached - requesting installation");
            await RaiseEventAsync(OnForcedInstallRequested, pendingUpdate);
        }
    }

    private bool TryRequestCancellation(string newChannel, string newVersion)
    {
        lock (_cycleLock)
        {
            if (_currentCycle == null)
                return false;

            var currentPhase = _currentCycle.Phase;

            // only cancel while the current work is downloading
            if (currentPhase != CyclePhase.Downloading)
                return false;

            // only cancel if channel or version differ
            var currentChannel = _currentCycle.Channel ?? "production";
            // A cycle that has not yet recorded a version compares as an empty string, so any
            // non-empty incoming version counts as a change.
            var currentVersion = _currentCycle.Version ?? "";
            var newNormChannel = string.IsNullOrEmpty(newChannel) ? "production" : newChannel;

            var channelChanged = !currentChannel.Equals(newNormChannel, StringComparison.OrdinalIgnoreCase);
            var versionChanged = !currentVersion.Equals(newVersion, StringComparison.OrdinalIgnoreCase);

            if (!channelChanged && !versionChanged)
                return false;

            _logger.Info($"Requesting cancellation: {currentChannel}@{currentVersion} → {newNormChannel}@{newVersion}");

            try
            {
                // Called under the lock, so this cannot overlap the cycle's finally. The cycle's
                // catch filters then recognise that it was superseded.
                _currentCycle.Cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                return false;
            }

            return true;
        }
    }

    private void SetCyclePhase(CyclePhase phase)
    {
        lock (_cycleLock)
        {
            // Does nothing between cycles.
            if (_currentCycle != null) _currentCycle.Phase = phase;
        }
    }

    private void SetCycleInfo(string? channel, string version)
    {
        lock (_cycleLock)
        {
            if (_currentCycle != null)
            {
                _currentCycle.Channel = channel;
                _currentCycle.Version = version;
            }
        }
    }

    /// <summary>
    /// Version stays null until the running cycle calls SetCycleInfo. PerformFullCycleAsync uses
    /// that null to skip the comparison.
    /// </summary>
    private (string? Channel, string? Version) GetCurrentCycleInfo()
    {
        lock (_cycleLock)
        {
            if (_currentCycle == null)
                return (null, null);

            return (_currentCycle.Channel, _currentCycle.Version);
        }
    }

    private async Task<(UpdateManifest?, UpdateApp?)> FetchManifestForComparison(CancellationToken cancellationToken)
    {
        // Every failure returns nulls: no provider, an error type, no update, failed verification,
        // or any exception including cancellation. None of them raises events or changes backoff.
        try
        {
            if (_updateDataProvider == null)
                return (null, null);

            var (updateData, errorType) = await _updateDataProvider(cancellationToken);

            if (errorType.HasValue || updateData?.Data == null || !updateData.UpdateAvailable)
                return (null, null);

            var manifest = await _manifestGetter.FetchAndVerifyManifest(updateData.Data);
            return (manifest, updateData);
        }
        catch (Exception ex)
        {
            _logger.Debug("Error fetching manifest for comparison: " + ex.Message);
            return (null, null);
        }
    }

    private async Task RaiseNoUpdate(CheckContext context, string reason)
    {
        await RaiseEventAsync(OnNoUpdate, new NoUpdateEventArgs { Context = context, Reason = reason });
        // Runs after the handlers, so the full interval starts once they are done.
        MarkCheckCompleted();
    }

    private async Task RaiseEventAsync<T>(Func<T, Task>? handler, T args)
    {
        if (handler != null)
        {
            // Handler exceptions are only logged, so the cycle continues with its next step.
            try { await handler(args); }
            catch (Exception ex) { _logger.Warn("Event handler error: " + ex.Message); }
        }
    }

    private void CleanupIfNoUpdate()
    {
        var existing = _updaterRepository.GetPendingUpdate();
        // Skips the cleanup of the repository and the download directory when nothing is stored.
        if (existing != null)
        {
            _logger.Debug("Cleaning up stale pending update");
            CleanupPendingUpdate();
        }
    }

    private async Task<bool> ShouldDownloadUpdate(UpdateManifest manifest)
    {
        // Checks run from cheapest to costliest. Each failed check clears the stored state and the
        // download directory before asking for a fresh download.
        var pending = _updaterRepository.GetPendingUpdate();

        if (pending == null)
            return true;

        // A plain string comparison, so versions differing only in case also count as changed.
        if (pending.Version != manifest.FullVersion)
        {
            _logger.Debug($"Version changed ({pending.Version} → {manifest.FullVersion})");
            CleanupPendingUpdate();
            return true;
        }

        // a pending update from one channel must never be installed after the updater is switched
        // to another (e.g. test -> stable); old pending state without a recorded channel counts as
        // production
        var pendingChannel = string.IsNullOrEmpty(pending.Manifest?.Channel) ? "production" : pending.Manifest!.Channel!;
        var currentChannel = string.IsNullOrEmpty(manifest.Channel) ? "production" : manifest.Channel;
        if (!pendingChannel.Equals(currentChannel, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Debug($"Channel changed ({pendingChannel} → {currentChannel})");
            CleanupPendingUpdate();
            return true;
        }

        // The stored record can outlive its file, so existence is checked before hashing.
        if (!File.Exists(pending.FilePath))
        {
            _logger.Debug("Pending update file missing");
            CleanupPendingUpdate();
            return true;
        }

        if (!pending.IsChecksumValid)
        {
            _logger.Debug("Pending update checksum not verified");
            CleanupPendingUpdate();
            return true;
        }

        try
        {
            // The file is hashed again on every check against the current manifest's checksum.
            // Exceptions other than these two propagate to the cycle.
            await _integrityVerifier.VerifyChecksumAsync(pending.FilePath, manifest.Checksum);
        }
        catch (UpdateChecksumMismatchException)
        {
            _logger.Debug("Checksum mismatch, removing pending update");
            CleanupPendingUpdate();
            return true;
        }
        catch (UpdateVerificationException ex)
        {
            _logger.Debug("File verification error: " + ex.Message);
            CleanupPendingUpdate();
            return true;
        }

        return false;
    }

    public void CleanupDownloads()
    {
        // Removes only the directory; the stored pending update record is left in place.
        _downloadManager.CleanupDownloadDirectory();
    }

    /// <summary>
    /// Clears persisted pending update state and removes the downloads directory.
    /// </summary>
    private void CleanupPendingUpdate()
    {
        // Both are cleared together so a stored record never points into a deleted directory.
        _updaterRepository.ClearPendingUpdate();
        _downloadManager.CleanupDownloadDirectory();
    }

    private DateTime? ParseForcedUpdateDate(string? forcedUpdateAfter)
    {
        if (string.IsNullOrEmpty(forcedUpdateAfter))
            return null;

        // AssumeUniversal reads a value without an offset as UTC. A value with an offset, such as
        // +02:00, is converted to UTC two hours earlier.
        if (DateTime.TryParse(
                forcedUpdateAfter,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return parsed.ToUniversalTime();
        }

        _logger.Warn($"Could not parse ForcedUpdateAfter: {forcedUpdateAfter}");
        // An unreadable value means no forced deadline, so the update is never forced by it.
        return null;
    }
}
