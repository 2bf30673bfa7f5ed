using TordeTra.Shared.API;
using TordeTra.Shared;
using RestSharp;

namespace MitaZo.TordeTra.Main;
/// <summary>
/// API client for direct communication with TordeTra portal
/// Implements the client-side API communication layer
/// </summary>
public class APIClient
{
    /// <summary>
    /// A thin pass-through: every call goes straight to APIBase, with no retries or logging added
    /// here.
    /// </summary>
    private readonly APIBase _apiBase;
    private readonly Logger _logger;

    public APIClient(APIBase apiBase, Logger logger)
    {
        _apiBase = apiBase;
        _logger = logger;
    }

    /// <summary>
    /// Refresh app version after update
    /// </summary>
    public void RefreshAppVersion()
    {
        // Re-reads the app version for outgoing request headers, so calls made after an install
        // send the new version.
        _apiBase.SetAppVersion();
    }

    /// <summary>
    /// Update the DeviceUUID header after registration
    /// </summary>
    public void SetHeaderInformations(string deviceUUID)
    {
        _apiBase.SetHeaderInformations(deviceUUID);
    }

    /// <summary>
    /// Fetch data from API endpoint
    /// </summary>
    public async Task<RestResponse> FetchDataFromAPI(
        string path,
        Method method,
        List<KeyValuePair<string, object>>? parameters = null,
        bool auth = false,
        bool issueToken = false)
    {
        // auth and issueToken are passed through to APIBase unchanged.
        return await _apiBase.FetchDataFromAPI(path, method, parameters, auth, issueToken);
    }

    /// <summary>
    /// Fetch update manifest from API endpoint
    /// </summary>
    public async Task<RestResponse> FetchManifestedUpdate(string path)
    {
        return await _apiBase.FetchManifestedUpdate(path);
    }
}
