using System;

namespace MireZa.TordeTra.Services.Client.Domain
{
    /// <summary>
    /// Represents the state of TordeTra before a Windows Update installation
    /// </summary>
    public class PreUpdateState
    {
        /// <summary>
        /// Indicates if the VPN client was connected before the update
        /// </summary>
        public bool WasClientConnected { get; set; }

        /// <summary>
        /// The access token used for reconnection (required for replay functionality)
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Timestamp when the state was saved
        /// </summary>
        public DateTime SavedAt { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public PreUpdateState()
        {
            // The timestamp is set at construction in UTC, so IsRecent measures from when the
            // object was created unless SavedAt is overwritten afterwards, for example by
            // deserialization.
            SavedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Constructor with initial values
        /// </summary>
        public PreUpdateState(bool wasClientConnected, string accessToken)
        {
            WasClientConnected = wasClientConnected;
            AccessToken = accessToken;
            SavedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Checks if the state is recent (within the specified minutes)
        /// </summary>
        public bool IsRecent(int maxAgeMinutes = 5)
        {
            return (DateTime.UtcNow - SavedAt).TotalMinutes < maxAgeMinutes;
        }

        public override string ToString()
        {
            // Only whether a token is present is printed, so this string can be written to the log
            // without exposing the token itself.
            return $"PreUpdateState[ClientConnected={WasClientConnected}, HasToken={!string.IsNullOrEmpty(AccessToken)}, SavedAt={SavedAt:HH:mm:ss}]";
        }
    }
}
