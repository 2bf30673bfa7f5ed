using System.Text.Json;
using TordeTra.Shared;
using MireZa.DAL;
using MireZa.TordeTra.Api.Proto.Domain.Models;
using MireZa.TordeTra.Domain.Models;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Client.Domain.Models;
using MireZa.TordeTra.Services.Management.Boundary.Api;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.TordeTra;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.OpenVPN;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Win32;
using OVPNConfig = MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs.OVPNConfig;

namespace MireZa.TordeTra.Services.Client.Service;

public class DetermineUUIDException : Exception
{
    public DetermineUUIDException(string message) : base(message)
    {
    }
}

/// <summary>
/// Posture outcome serialized as JSON with "result" and "message" keys; the one-argument
/// constructor sets an empty message.
/// </summary>
public class DevicePostureResult
{
    public DevicePostureResult(PostureResult result)
    {
        Result = result;
        Message = "";
    }

    public DevicePostureResult(PostureResult result, string message)
    {
        Result = result;
        Message = message;
    }

    [System.Text.Json.Serialization.JsonPropertyName("result")]
    public PostureResult Result { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string Message { get; set; }
}

/// <summary>
/// Collects the checks to run: geo restrictions, device posture rules and torrents. A null list or
/// array means that check is not included.
/// </summary>
public class PostureToCheckResult
{
    public PostureToCheckResult(bool geoRestrictions, RuleResult[]? devicePostureCheck,
        List<CustomResult>? torrents)
    {
        GeoRestrictions = geoRestrictions;
        DevicePostureCheck = devicePostureCheck;
        Torrents = torrents;
    }
    
    public bool GeoRestrictions { get; set; }

    public RuleResult[]? DevicePostureCheck { get; set; }

    public List<CustomResult>? Torrents { get; set; }
}
