/*
 * A backend client for connection setup. It builds the per-agent config request, including the
 * gateways to avoid and optional auth values, and turns the JSON reply into the config type that
 * matches the agent. Each method sends one request through APIClient. Each one throws
 * ResponseContentNullException when the body is missing and ContentConvertNullException when
 * deserialization yields null. GetWireGuardConfig reuses GetConfigs with an empty failed list, and
 * GetOrToken fetches the kind of token that GetConfigs can pass along.
 */
using TordeTra.Shared;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Models;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain;
using MireZa.TordeTra.Services.Proto.Service;
using RestSharp;

using System.Text.Json;

namespace MireZa.TordeTra.Services.Proto.Boundary
{
    public class ConfigParseException : Exception
    {
        public ConfigParseException(string message) : base(message) { }
    }

    public class WebApiConfigClient : IConnectionActivator
    {
        private readonly Logger _logger;
        private readonly APIClient _apiClient;
        public WebApiConfigClient(Logger logger, APIClient apiClient)
        {
            _logger = logger;
            _apiClient = apiClient;
        }

        /// <summary>
        /// The failed list is encoded as indexed bracket pairs. With two entries the query begins
        /// failed_gateways[0][uuid]=…&amp;failed_gateways[0][failed_at]=…&amp;failed_gateways[1][uuid]=…,
        /// and each uuid is escaped. Each optional value is added only when it is non-null. The '?'
        /// is appended only if at least one parameter exists, so a call with nothing extra requests
        /// the bare path.
        /// </summary>
        public async Task<IVPNConfig> GetConfigs(string agentName, string gatewayUUID, List<FailedGateway> failedGateways, string? otp = null, OrToken? orToken = null, string? replaceDeviceId = null)
        {
            string url = $"/gateways/{gatewayUUID}/configs/{agentName}";
            List<string> queryParams = new();

            for (int i = 0; i < failedGateways.Count; i++)
            {
                queryParams.Add($"failed_gateways[{i}][uuid]={Uri.EscapeDataString(failedGateways[i].Uuid)}");
                queryParams.Add($"failed_gateways[{i}][failed_at]={failedGateways[i].FailedAt}");
            }
            if (otp != null)
                queryParams.Add($"otp={otp}");
            if (orToken != null)
                queryParams.Add($"or_token={orToken.Token}");
            if (replaceDeviceId != null)
                queryParams.Add($"replace_device_id={Uri.EscapeDataString(replaceDeviceId)}");

            if (queryParams.Count > 0)
                url += "?" + string.Join("&", queryParams);

            RestResponse response = await _apiClient.FetchDataFromAPI(url);

            if (response.Content == null)
            {
                throw new ResponseContentNullException("ResponseNullException");
            }

            // The agent name selects the concrete IVPNConfig type. Names other than ovpn, ikev2
            // and wireguard throw NoAgentWithThisNameException, but only after the request has
            // already been sent.
            switch (agentName)
            {
                case "ovpn":
                    return JsonSerializer.Deserialize<OVPNConfig>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
                case "ikev2":
                    return JsonSerializer.Deserialize<IKEv2Config>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
                case "wireguard":
                    return JsonSerializer.Deserialize<WireGuardConfig>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
                default:
                    throw new NoAgentWithThisNameException("NoAgentWithThisNameException");
            }
        }
        public async Task<OrToken> GetOrToken()
        {
            string url = "/user/or-token";
            RestResponse response = await _apiClient.FetchDataFromAPI(url);

            if (response.Content == null)
            {
                throw new ResponseContentNullException("ResponseNullException");
            }

            return JsonSerializer.Deserialize<OrToken>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
        }

        public async Task<WireguardActivationResult> WireguardActivation(string gatewayUUID)
        {
            string url = $"/gateways/{gatewayUUID}/wireguard/activation";
            // Sent as POST, unlike the GET-style fetches elsewhere in this class.
            RestResponse response = await _apiClient.FetchDataFromAPI(url, Method.Post);

            if (response.Content == null)
            {
                throw new ResponseContentNullException("ResponseNullException");
            }
            return JsonSerializer.Deserialize<WireguardActivationResult>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
        }

        public async Task<WireGuardConfig> GetWireGuardConfig(string gatewayUUID, OrToken? orToken = null)
        {
            // Because of the 'as' cast, any non-WireGuardConfig result would also throw
            // ContentConvertNullException; with the agent name wireguard, however, GetConfigs only
            // ever deserializes WireGuardConfig.
            return await GetConfigs("wireguard", gatewayUUID, new List<FailedGateway>(), orToken: orToken) as WireGuardConfig ?? throw new ContentConvertNullException("ContentConvertNullException");
        }

    }
}
