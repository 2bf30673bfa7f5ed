using System.Text.Json;
using System.Text.Json.Nodes;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

/// <summary>
/// The text datagram around an encrypted session message: {"v":1,"activation_id":"…","payload":"&lt;base64&gt;"}.
/// The activation id stays in clear, so the gateway knows which keys to decrypt with.
/// </summary>
public static class WireGuardTransportEnvelope
{
    public static string Wrap(int ver, string activationId, byte[] payload) =>
        new JsonObject
        {
            ["v"] = ver,
            ["activation_id"] = activationId,
            ["payload"] = Convert.ToBase64String(payload)
        }.ToJsonString();

    /// <summary>
    /// Throws FormatException for anything but a version 1 envelope with a payload.
    /// </summary>
    public static byte[] Unwrap(string envelope)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(envelope); }
        catch (JsonException e) { throw new FormatException("Envelope is not JSON", e); }

        if (node is not JsonObject obj || (int?)obj["v"] != 1 || obj["payload"] is not JsonValue payload)
            throw new FormatException("Unsupported envelope");
        return Convert.FromBase64String((string)payload!);
    }
}
