using MireZa.TordeTra.Services.Client.Domain;
using TordeTra.Shared;

namespace MireZa.TordeTra.Services.Client.Boundary
{
    /// <summary>
    /// Repository for persisting and retrieving pre-update state
    /// </summary>
    public class PreUpdateRepository
    {
        private readonly IClientStorage _storage;
        private readonly Logger _logger;

        /// <summary>
        /// Maximum age in minutes for a state to be considered valid
        /// </summary>
        private const int MAX_STATE_AGE_MINUTES = 5;

        public PreUpdateRepository(IClientStorage storage, Logger logger)
        {
            _storage = storage;
            _logger = logger;
        }

        /// <summary>
        /// Saves the current TordeTra state before an update
        /// </summary>
        /// <param name="wasClientConnected">Whether the VPN client was connected</param>
        /// <param name="accessToken">The access token for reconnection (can be empty if not connected)</param>
        public void SavePreUpdateState(bool wasClientConnected, string accessToken)
        {
            // A new state is stamped with the current time and replaces any state saved earlier.
            var state = new PreUpdateState(wasClientConnected, accessToken);
            _storage.SetPreUpdateState(state);
            _logger.Info($"Pre-update state saved: {state}");
        }

        /// <summary>
        /// Retrieves the pre-update state if it exists and is recent
        /// </summary>
        /// <returns>The saved state or null if not present or too old</returns>
        public PreUpdateState? GetPreUpdateStateIfRecent()
        {
            var state = _storage.GetPreUpdateState();
            if (state == null)
            {
                return null;
            }

            if (!state.IsRecent(MAX_STATE_AGE_MINUTES))
            {
                // A stale state is deleted as well as ignored, so a later call cannot pick it up.
                // A state that is still recent is left in storage until ClearPreUpdateState is
                // called.
                _logger.Debug("Pre-update state is too old, ignoring");
                _storage.ClearPreUpdateState();
                return null;
            }

            return state;
        }

        /// <summary>
        /// Clears the pre-update state
        /// </summary>
        public void ClearPreUpdateState()
        {
            _storage.ClearPreUpdateState();
            _logger.Debug("Pre-update state cleared");
        }
    }
}
