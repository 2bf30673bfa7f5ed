namespace MitaZo.TordeTra.Client.Boundary;

/// <summary>
/// Storage interface for client-service operations
/// Separates concerns between UUID and token storage
/// Token storage is handled by WebApiTokenStorage (TordeTra.Shared)
/// </summary>
public interface IClientStorage
{
    /// <summary>
    /// May return null when no UUID has been stored yet.
    /// </summary>
    string GetDeviceUUID();
    void SetDeviceUUID(string deviceUUID);
}
