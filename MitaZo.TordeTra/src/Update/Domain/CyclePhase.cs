namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// Tracks the current phase of an update cycle
/// </summary>
public enum CyclePhase
{
    /// <summary>
    /// Waiting to fetch manifest from server
    /// </summary>
    FetchingManifest,

    /// <summary>
    /// Downloading update package
    /// </summary>
    Downloading,

    /// <summary>
    /// Installing/applying update
    /// </summary>
    Installing
}
