/*
 * Reads the current team and user from the /team and /user endpoints using APIClient's default
 * request settings. A null body raises ResponseContentNullException, and a JSON null raises
 * ContentConvertNullException.
 */
using System.Text.Json;
using TordeTra.Shared;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Client.Domain.Models;

namespace MireZa.TordeTra.Services.Client.Boundary;

public class WebApiTeamClient
{
    private readonly Logger _logger;
    private readonly APIClient _apiClient;

    public WebApiTeamClient(Logger logger, APIClient apiClient)
    {
        _logger = logger;
        _apiClient = apiClient;
    }

    public async Task<TeamData> GetTeam()
    {
        var response = await _apiClient.FetchDataFromAPI("/team");
        if (response.Content == null)
        {
            throw new ResponseContentNullException("ResponseNullException");
        }

        // System.Text.Json matches property names case-sensitively by default, so the JSON names
        // must fit TeamData's mapping exactly.
        return JsonSerializer.Deserialize<TeamData>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
    }

    public async Task<UserData> GetUser()
    {
        var response = await _apiClient.FetchDataFromAPI("/user");
        if (response.Content == null)
        {
            throw new ResponseContentNullException("ResponseNullException");
        }

        return JsonSerializer.Deserialize<UserData>(response.Content) ?? throw new ContentConvertNullException("ContentConvertNullException");
    }
}
