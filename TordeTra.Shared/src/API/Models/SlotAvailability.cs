/*
 * Models for slot availability: whether a slot is free, and which devices hold connected slots,
 * each with name, hostname, UUID and dark and light theme icons. Strings and collections start
 * empty, so JSON fields that are absent stay empty rather than null.
 */
using System.Text.Json.Serialization;

namespace TordeTra.Shared.API.Models;

public class SlotAvailability
{
    [JsonPropertyName("available")]
    public bool Available { get; set; }

    [JsonPropertyName("connected_slots")]
    public List<ConnectedSlot> ConnectedSlots { get; set; } = new();
}

public class ConnectedSlot
{
    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; } = "";

    [JsonPropertyName("device_hostname")]
    public string DeviceHostname { get; set; } = "";

    [JsonPropertyName("device_uuid")]
    public string DeviceUuid { get; set; } = "";

    [JsonPropertyName("icons")]
    public SlotIcons Icons { get; set; } = new();
}

public class SlotIcons
{
    [JsonPropertyName("dark_theme")]
    public string DarkTheme { get; set; } = "";

    [JsonPropertyName("light_theme")]
    public string LightTheme { get; set; } = "";
}
