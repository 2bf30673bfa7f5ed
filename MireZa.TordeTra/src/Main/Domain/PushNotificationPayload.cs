/*
 * Describes the JSON shape of a push notification: a data section with an action and gateway,
 * device and user ids, and a notification section with a title and body, each mapped by an
 * explicit property name.
 */
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Main.Domain;

internal class PushNotificationPayload
{
    [JsonPropertyName("data")]
    public DataPayload Data { get; set; }

    [JsonPropertyName("notification")]
    public NotificationPayload Notification { get; set; }
}

internal class DataPayload
{
    [JsonPropertyName("action")]
    public string Action { get; set; }

    [JsonPropertyName("gateway_id")]
    public string GatewayId { get; set; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; }

    [JsonPropertyName("user_id")]
    public string UserId { get; set; }
}

internal class NotificationPayload
{
    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("body")]
    public string Body { get; set; }
}
