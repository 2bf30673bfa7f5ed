using MitaZo.TordeTra.Main.Storage.Models;

namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// Storage interface for updater-related operations
/// </summary>
public interface IUpdaterStorage
{
    /// <summary>
    /// Get update channel (stable/beta)
    /// </summary>
    string GetChannel();

    /// <summary>
    /// Set update channel
    /// </summary>
    void SetChannel(string channel);

    /// <summary>
    /// Get pending update information for crash recovery
    /// </summary>
    PendingUpdate? GetPendingUpdate();

    /// <summary>
    /// Set pending update information (null to clear)
    /// </summary>
    void SetPendingUpdate(PendingUpdate? pendingUpdate);
}
