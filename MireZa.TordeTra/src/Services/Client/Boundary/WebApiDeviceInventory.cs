/*
 * Sends device facts to the backend and reads device rules from it. Inventory and posture results
 * are posted as key/value lists through APIClient. Requirements, the device login token and the
 * antivirus process list are read back and deserialized with System.Text.Json. A null body raises
 * ResponseContentNullException, and a JSON body of literally null raises
 * ContentConvertNullException.
 */
using System.Text.Json;
using TordeTra.Shared;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Client.Domain.Models;
using MireZa.TordeTra.Services.Client.Domain;
using RestSharp;

namespace MireZa.TordeTra.Services.Client.Boundary;

public class WebApiDeviceInventory
{
    private readonly Logger _logger;
    private readonly APIClient _apiClient;

    public WebApiDeviceInventory(Logger logger, APIClient apiClient)
    {
        _logger = logger;
        _apiClient = apiClient;
    }

    /// <summary>
    /// Always sends through the Windows payload builder.
    /// </summary>
    public async Task<bool> DeviceInventory(DevicePosture inventory)
    {
        return await DeviceInventoryWin(inventory);
    }

    private async Task<bool> DeviceInventoryWin(DevicePosture inventory)
    {
        var deviceInventory = new List<KeyValuePair<string, object>>
        {
            new("os", inventory.Os),
            new("device_id", inventory.DeviceId),
            new("app_version", inventory.AppVersion),
            new("hostname", inventory.Hostname),
            new("device_name", inventory.DeviceName),
            new("lock_screen_enabled", inventory.LockScreen),
            new("version", inventory.Version),
            new("os_spec", inventory.OsSpec)
        };

        // Every posted field, including the lock-screen state, is written to the info log.
        _logger.Info(
            $"DI: {inventory.Os}, {inventory.DeviceId}, {inventory.AppVersion}, {inventory.Hostname}, {inventory.DeviceName}, L: {inventory.LockScreen}, {inventory.Version}, {inventory.OsSpec}");
        var response =
            await _apiClient.FetchDataFromAPI("/device/inventory", Method.Post, deviceInventory);

        // True is returned once the call completes, and the response is not read.
        return true;
    }

    /// <summary>
    /// Builds and posts the same payload and log line as DeviceInventoryWin.
    /// </summary>
    private async Task<bool> DeviceInventoryLinux(DevicePosture inventory)
    {
        var deviceInventory = new List<KeyValuePair<string, object>>
        {
            new("os", inventory.Os),
            new("device_id", inventory.DeviceId),
            new("app_version", inventory.AppVersion),
            new("hostname", inventory.Hostname),
            new("device_name", inventory.DeviceName),
            new("lock_screen_enabled", inventory.LockScreen),
            new("version", inventory.Version),
            new("os_spec", inventory.OsSpec)
        };

        _logger.Info($"DI: {inventory.Os}, {inventory.DeviceId}, {inventory.AppVersion}, {inventory.Hostname}, {inventory.DeviceName}, L: {inventory.LockScreen}, {inventory.Version}, {inventory.OsSpec}");
        var response = await _apiClient.FetchDataFromAPI("/device/inventory", Method.Post, deviceInventory);

        return true;
    }

    public async Task<DeviceRequirements> GetDeviceRequirements()
    {
        // Uses FetchDataFromAPI's default method and token settings.
        var response = await _apiClient.FetchDataFromAPI("/device/get-requirements");
        if (response.Content == null)
        {
            throw new ResponseContentNullException("ResponseNullException");
        }

        return JsonSerializer.Deserialize<DeviceRequirements>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
    }

    public async Task<bool> DevicePostureCheckSend(string deviceUUID, string postureResult)
    {
        // The posture result is sent as a single string under "list".
        var devicePostureCheck = new List<KeyValuePair<string, object>>
        {
            new("list", postureResult),
            new("device_id", deviceUUID)
        };

        var response = await _apiClient.FetchDataFromAPI("/device/check-requirements", Method.Post, devicePostureCheck);

        return true;
    }

    public async Task<DeviceLoginToken> GetDeviceLoginToken(DevicePostureLight inventory)
    {
        // A lighter payload than the inventory: it has no lock-screen or OS spec fields, and it is
        // posted without an access token.
        var deviceAuth = new List<KeyValuePair<string, object>>
        {
            new("os", inventory.Os),
            new("device_id", inventory.DeviceId),
            new("app_version", inventory.AppVersion),
            new("hostname", inventory.Hostname),
            new("device_name", inventory.DeviceName),
            new("version", inventory.Version)
        };

        var response = await _apiClient.FetchDataFromAPI("/device/login-token", Method.Post, deviceAuth, withAccessToken: false);

        if (response.Content == null)
        {
            throw new ResponseContentNullException("ResponseNullException");
        }

        return JsonSerializer.Deserialize<DeviceLoginToken>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
    }

    public async Task<List<Antivirus>> GetAvList()
    {
        // A GET request sent without an access token.
        var response = await _apiClient.FetchDataFromAPI("/device/get-antivirus-process-list", Method.Get, withAccessToken: false);
        if (response.Content == null)
        {
            throw new ResponseContentNullException("ResponseNullException");
        }

        return JsonSerializer.Deserialize<List<Antivirus>>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
    }
}
