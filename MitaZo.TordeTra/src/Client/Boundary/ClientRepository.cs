namespace MitaZo.TordeTra.Client.Boundary;

/// <summary>
/// Repository for client-related storage access
/// </summary>
public class ClientRepository
{
    private readonly IClientStorage _storage;

    /// <summary>
    /// A forwarder over IClientStorage that adds no caching, so every call reaches the storage
    /// file.
    /// </summary>
    public ClientRepository(IClientStorage storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// Get stored DeviceUUID
    /// </summary>
    public string GetDeviceUUID()
    {
        return _storage.GetDeviceUUID();
    }

    /// <summary>
    /// Set DeviceUUID (persisted to storage)
    /// </summary>
    /// <param name="deviceUUID">Device UUID to set</param>
    public void SetDeviceUUID(string deviceUUID)
    {
        _storage.SetDeviceUUID(deviceUUID);
    }
}
