/*
 * Tells the backend that this device accessed a gateway by posting the gateway and device
 * identifiers to /device/access-log.
 */
using TordeTra.Shared;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Main;

using RestSharp;

namespace MireZa.TordeTra.Services.Proto.Boundary
{
    public class WebApiDeviceAccessLogClient
    {
        private readonly Logger _logger;
        private readonly APIClient _apiClient;
        /// <summary>
        /// Stays empty until SetDeviceInfo is called, so a log sent before then carries an empty
        /// device_id.
        /// </summary>
        private string _deviceUUID;
        public WebApiDeviceAccessLogClient(Logger logger, APIClient apiClient)
        {
            _deviceUUID = "";
            _logger = logger;
            _apiClient = apiClient;
        }

        public void SetDeviceInfo(string deviceUUID)
        {
            _deviceUUID = deviceUUID;
        }

        public async Task<bool> DeviceAccessLog(string gatewayUUID)
        {
            // The gateway and device ids are handed to APIClient as name-value pairs named
            // gateway_id and device_id.
            List<KeyValuePair<string, object>> paramsList = new() { new KeyValuePair<string, object>("gateway_id", gatewayUUID), new KeyValuePair<string, object>("device_id", _deviceUUID) };
            RestResponse response = await _apiClient.FetchDataFromAPI("/device/access-log", Method.Post, paramsList);
            return true;
        }
    }
}
