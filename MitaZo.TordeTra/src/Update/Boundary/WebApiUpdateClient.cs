/*
 * Talks to the update web API through a shared APIClient. One call asks whether an update exists
 * for a channel and OS version. The other fetches the manifest from the URL given in the update
 * data. Both throw ResponseContentNullException when a response has no content, instead of
 * returning an empty result.
 */
using System.Text.Json;
using TordeTra.Shared;
using TordeTra.Shared.API.Models;
using TordeTra.Shared.Boundary;
using TordeTra.Shared.Models;
using MitaZo.TordeTra.Main;
using RestSharp;

namespace MitaZo.TordeTra.Update.Boundary;

public class WebApiUpdateClient
{
    private readonly Logger _logger;
    private readonly APIClient _apiClient;

    public WebApiUpdateClient(Logger logger, APIClient apiClient)
    {
        _logger = logger;
        _apiClient = apiClient;
    }

    public async Task<UpdateApp> CheckForUpdates(string channel, bool loggedIn, string osVersion)
    {
        _apiClient.RefreshAppVersion();

        // Channel and OS version are sent as parameters of a POST to /updates/app, and loggedIn is
        // passed along to the client with them.
        var queryParams = new List<KeyValuePair<string, object>>
        {
            new("channel", channel),
            new("os_version", osVersion),
        };

        _logger.Info($"Channel for checking update: {channel}, loggedin: {loggedIn}");

        var response = await _apiClient.FetchDataFromAPI("/updates/app", Method.Post, queryParams, loggedIn, false);
        if (response.Content is null)
        {
            throw new ResponseContentNullException("ResponseNullException");
        }

        // A body that is the JSON literal null deserializes to null and becomes
        // ContentConvertNullException. Malformed JSON throws JsonException from the serializer
        // instead.
        return JsonSerializer.Deserialize<UpdateApp>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
    }

    public async Task<RestResponse> GetUpdateManifest(UpdateData manifestData)
    {
        RestResponse response = await _apiClient.FetchManifestedUpdate(manifestData.ManifestUrl);
        if (response.Content is null)
        {
            throw new ResponseContentNullException("ResponseNullException");
        }

        // The whole RestResponse is returned, not a parsed model, so the caller reads the manifest
        // content itself.
        return response;
    }
}

[Serializable]
internal class ResponseContentNullException : Exception
{
    public ResponseContentNullException()
    {
    }

    public ResponseContentNullException(string? message) : base(message)
    {
    }

    public ResponseContentNullException(string? message, Exception? innerException) : base(message, innerException)
    {
    }
}
