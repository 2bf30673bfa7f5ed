/*
 * Fetches the backend's root certificate from /certificate/root and maps the JSON body onto
 * CertificateResult.
 */
using TordeTra.Shared;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Main;

using RestSharp;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Proto.Boundary
{
    /// <summary>
    /// Certificate is nullable, so a body without a certificate field still deserializes and simply
    /// leaves it null.
    /// </summary>
    public class CertificateResult
    {
        [JsonPropertyName("certificate")]
        public string? Certificate { get; set; }
    }

    public class WebApiCertificateClient
    {
        private readonly Logger _logger;
        private readonly APIClient _apiClient;
        public WebApiCertificateClient(Logger logger, APIClient apiClient)
        {
            _logger = logger;
            _apiClient = apiClient;
        }

        /// <summary>
        /// Throws ResponseContentNullException when the response has no body. Throws
        /// ContentConvertNullException when the body deserializes to null, as the JSON literal null
        /// does. Malformed JSON surfaces as the serializer's JsonException.
        /// </summary>
        public async Task<CertificateResult> GetCertificate()
        {
            RestResponse response = await _apiClient.FetchDataFromAPI("/certificate/root");
            if (response.Content == null)
            {
                throw new ResponseContentNullException("ResponseNullException");
            }
            return JsonSerializer.Deserialize<CertificateResult>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
        }
    }
}
