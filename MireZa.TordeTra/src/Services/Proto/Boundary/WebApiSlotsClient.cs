/*
 * Asks the backend for the user's slot availability at /user/slot-availability and deserializes
 * the reply into SlotAvailability.
 */
using TordeTra.Shared;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Main;

using RestSharp;

using System.Text.Json;

namespace MireZa.TordeTra.Services.Proto.Boundary
{
    public class WebApiSlotsClient
    {
        private readonly Logger _logger;
        private readonly APIClient _apiClient;
        public WebApiSlotsClient(Logger logger, APIClient apiClient)
        {
            _logger = logger;
            _apiClient = apiClient;
        }

        /// <summary>
        /// Although the return type is nullable, both a missing body and a null deserialization
        /// result throw rather than return null.
        /// </summary>
        public async Task<SlotAvailability?> GetSlotAvailability()
        {
            RestResponse response = await _apiClient.FetchDataFromAPI("/user/slot-availability");

            if (response.Content == null)
            {
                throw new ResponseContentNullException("ResponseNullException");
            }

            return JsonSerializer.Deserialize<SlotAvailability>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
        }
    }
}
