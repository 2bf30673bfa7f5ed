/*
 * Defines the data passed with update-check events. Every event args type carries the same
 * CheckContext, which records the trigger and start time of one check, so handlers can tie
 * started, manifest, download, install and error events to a single check. InstallationResult
 * holds the installer's outcome.
 */
#nullable enable
using TordeTra.Shared.Models;
using MitaZo.TordeTra.Main.Storage.Models;

namespace MitaZo.TordeTra.Update.Domain.Models;

/// <summary>
/// Event arguments for update check events
/// </summary>
public class CheckContext
{
    public CheckTrigger Trigger { get; init; }
    public DateTime StartedAt { get; init; }
    /// <summary>
    /// IsForcedUpdate and Version have setters, unlike Trigger and StartedAt, so they can still
    /// change after the context is created.
    /// </summary>
    public bool IsForcedUpdate { get; set; }
    public string? Version { get; set; } = null;
}

public class InstallationResult
{
    public bool Success { get; set; }

    public int ExitCode { get; set; }

    public string? ErrorMessage { get; set; }

    public string? LogPath { get; set; }

    /// <summary>
    /// RequiresRestart is true only for exit code 3010. It is computed from ExitCode on every read
    /// and is independent of Success.
    /// </summary>
    public bool RequiresRestart => ExitCode == 3010;

    public InstallationFailureType FailureType { get; set; } = InstallationFailureType.None;
    /// <summary>
    /// Defaults to true, so a failure counts as retryable unless this is cleared.
    /// </summary>
    public bool IsRetryable { get; set; } = true;
}

public class CheckStartedEventArgs
{
    public required CheckContext Context { get; init; }
}

public class NoUpdateEventArgs
{
    public required CheckContext Context { get; init; }
    public string? Reason { get; init; }
}

public class UpdateErrorEventArgs
{
    public required CheckContext Context { get; init; }
    public required UpdateCheckErrorType ErrorType { get; init; }
    public string? Message { get; init; }
}

public class ManifestReceivedEventArgs
{
    public required CheckContext Context { get; init; }
    public required UpdateManifest Manifest { get; init; }
}

public class DownloadCompletedEventArgs
{
    public required CheckContext Context { get; init; }
    public required UpdateManifest Manifest { get; init; }
    public required DownloadResult Result { get; init; }
}

public class InstallStartingEventArgs
{
    public required CheckContext Context { get; init; }
    public required PendingUpdate PendingUpdate { get; init; }
}

public class InstallCompletedEventArgs
{
    public required CheckContext Context { get; init; }
    public required InstallationResult Result { get; init; }
}
