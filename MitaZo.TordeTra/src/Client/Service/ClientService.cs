using System.Text.Json;
using TordeTra.Shared;
using MitaZo.TordeTra.Client.Boundary;

namespace MitaZo.TordeTra.Client.Service;

/// <summary>
/// Service layer for client operations
/// Uses ClientRepository for data access
/// </summary>
public class ClientService
{
    private readonly Logger _logger;
    private readonly OsVersionGetter _versionGetter;
    private readonly ClientRepository _clientRepository;

    public ClientService(Logger logger, OsVersionGetter versionGetter, ClientRepository clientRepository)
    {
        _logger = logger;
        _versionGetter = versionGetter;
        _clientRepository = clientRepository;
    }

    /// <summary>
    /// Get OS version as JSON string
    /// </summary>
    public string GetVersion()
    {
        // The OS version object is serialized to JSON, so the caller gets a JSON string, not plain
        // text.
        return JsonSerializer.Serialize(_versionGetter.OsVersion());
    }

    /// <summary>
    /// Get stored DeviceUUID
    /// </summary>
    public string GetDeviceUUID()
    {
        return _clientRepository.GetDeviceUUID();
    }

    /// <summary>
    /// Set DeviceUUID in storage
    /// </summary>
    /// <param name="deviceUUID">Device UUID to set</param>
    public void SetDeviceUUID(string deviceUUID)
    {
        _clientRepository.SetDeviceUUID(deviceUUID);
        // Only the value in storage is written here; ServiceModule.SetDeviceUUID has already
        // updated the headers before calling this.
        _logger.Info("DeviceUUID set and API headers updated");
    }
}
