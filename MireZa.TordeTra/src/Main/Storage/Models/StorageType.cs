/*
 * Holds every value the storage file persists, serialized as one JSON object. The constructor
 * starts both flags false and the refresh-token list empty, while ClientID and UserSid stay null
 * until authorization details are set.
 */
using TordeTra.Shared.API;
using MireZa.TordeTra.Services.Client.Domain;

namespace MireZa.TordeTra.Main.Storage.Models;

public class StorageType
{
    public StorageType()
    {
        Persistent = false;
        SidProblem = false;
        RefreshTokens = new List<RefreshTokenStorage>();
    }

    public string ClientID { get; set; }
    public string UserSid { get; set; }
    public string? AgentName { get; set; }
    public string? GatewayUUID { get; set; }
    public string? TeamName { get; set; }
    public string? UserName { get; set; }
    /// <summary>
    /// Deserialized data can still set this to null, and the storage methods check for that.
    /// </summary>
    public List<RefreshTokenStorage>? RefreshTokens { get; set; }
    public string? Guid { get; set; }

    public bool Persistent { get; set; }
    public bool SidProblem { get; set; }
    public string? AppVersion { get; set; }
    public string? DeviceUUID { get; set; }

    public PreUpdateState? PreUpdateState { get; set; }
}
