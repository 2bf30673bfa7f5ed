using TordeTra.Shared.Models;
using MitaZo.TordeTra.Update.Domain.Models;

namespace MitaZo.TordeTra.Main.Storage.Models;

/// <summary>
/// Pending update information stored for crash recovery and forced updates
/// </summary>
public class PendingUpdate
{
    /// <summary>
    /// Version of the pending update
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// Path to downloaded update file
    /// </summary>
    public string FilePath { get; set; }

    /// <summary>
    /// Timestamp when update was downloaded
    /// </summary>
    public DateTime DownloadedAt { get; set; }

    /// <summary>
    /// Whether update file's checksum was verified
    /// </summary>
    public bool IsChecksumValid { get; set; }

    /// <summary>
    /// File size in bytes (for validation)
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Full update manifest
    /// </summary>
    public UpdateManifest? Manifest { get; set; }

    /// <summary>
    /// Deadline for installing forced update (null if not forced update)
    /// </summary>
    public DateTime? ForcedUpdateAfter { get; set; }

    /// <summary>
    /// Number of times installation was attempted
    /// </summary>
    public int InstallAttemptCount { get; set; }

    /// <summary>
    /// Timestamp of last installation attempt
    /// </summary>
    public DateTime? LastInstallAttempt { get; set; }

    /// <summary>
    /// Category of failure from last installation attempt
    /// </summary>
    public InstallationFailureType LastFailureType { get; set; }

    /// <summary>
    /// Error message from last installation attempt
    /// </summary>
    public string? LastFailureMessage { get; set; }

    /// <summary>
    /// Whether forced update deadline has passed
    /// </summary>
    public bool IsForcedUpdateDue()
    {
        // A deadline is read as UTC. Null means the update is not forced, so this returns false.
        return ForcedUpdateAfter != null && DateTime.UtcNow >= ForcedUpdateAfter;
    }
}
