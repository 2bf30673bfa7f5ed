/*
 * Pairs a DeviceLoginToken with a device UUID string so both can be passed around together; unlike
 * the token, this type carries no JSON attributes.
 */
namespace MireZa.TordeTra.Services.Client.Domain.Models
{
    public class DeviceLoginTokenResult
    {
        public DeviceLoginTokenResult(DeviceLoginToken deviceToken, string deviceUUID)
        {
            DeviceToken = deviceToken;
            DeviceUUID = deviceUUID;
        }

        public DeviceLoginToken DeviceToken { get; set; }
        public string DeviceUUID { get; set; }
    }
}
