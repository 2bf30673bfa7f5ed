
/*
 * Keeps the client's persisted identity and connection choice behind an IProtoStorage, and tracks
 * in memory the gateways that failed during the current session. Connection data, the persistent
 * flag and the agent name pass straight through to storage. GetGuid creates and saves an
 * identifier the first time one is missing. One lock guards the failed-gateway list, so concurrent
 * readers and writers always see a consistent list.
 */
using System.Text.Json;

using MireZa.TordeTra.Services.Proto.Domain;

namespace MireZa.TordeTra.Services.Proto.Boundary
{

    /// <summary>
    /// Apart from the failed-gateway list, every value lives in the injected storage.
    /// </summary>
    public class ProtoRepository : GuidGetter
    {
        private readonly IProtoStorage _storage;
        /// <summary>
        /// Held only in memory and never written to storage, so each new instance starts with an
        /// empty list.
        /// </summary>
        private readonly List<FailedGateway> _failedGateways = new();
        private readonly object _failedGatewaysLock = new();
        public ProtoRepository(IProtoStorage storage)
        {
            _storage = storage;
        }

        public void SetConnectionData(string agentName, string gatewayUUID) => _storage.SetConnectionData(agentName, gatewayUUID);
        public string[] GetConnectionData() => _storage.GetConnectionData();
        public string GetAgentName() => _storage.GetAgentName();
        /// <summary>
        /// Clears the connection by storing empty strings for both the agent name and the gateway,
        /// not by removing the entry.
        /// </summary>
        public void RemoveConnectionData() => _storage.SetConnectionData("", "");
        public void SetPersistent(bool persistent) => _storage.SetPersistent(persistent);
        public bool GetPersistent() => _storage.GetPersistent();



        /// <summary>
        /// Reads the stored id; when it is null or empty, a new random Guid is generated, saved and
        /// returned, so later calls reuse it. If reading throws, it tries once more to generate and
        /// save. If that also throws, it returns a fixed literal, so every call that fails this way
        /// yields the same id and nothing is persisted.
        /// </summary>
        public string GetGuid()
        {
            try
            {
                string guid = _storage.GetGuid();
                if (string.IsNullOrEmpty(guid))
                {
                    var generatedGuid = Guid.NewGuid().ToString();
                    _storage.SetGuid(generatedGuid);
                    return generatedGuid;
                }
                return guid;
            }
            catch (Exception)
            {
                try
                {
                    var generatedGuid = Guid.NewGuid().ToString();
                    _storage.SetGuid(generatedGuid);
                    return generatedGuid;
                }
                catch
                {
                    return "eefc4b3c-69cb-4173-b4f0-78b6e97ae87b";
                }
            }
        }

        // Gateways whose tunnel failed this session; sent so the
        // backend excludes them when picking the next gateway.
        public List<FailedGateway> GetFailedGateways()
        {
            // Returns a copy taken under the lock, so callers can iterate over it while another
            // thread appends or clears.
            lock (_failedGatewaysLock)
                return new List<FailedGateway>(_failedGateways);
        }

        // Appends the gateway unless it is already listed. Bounded: if the backend
        // keeps returning an excluded gateway the loop must end, so a
        // repeat clears the list and returns false.
        public bool AppendFailedGateway(string gatewayUUID)
        {
            lock (_failedGatewaysLock)
            {
                if (_failedGateways.Any(f => f.Uuid == gatewayUUID))
                {
                    _failedGateways.Clear();
                    return false;
                }
                // FailedAt is in Unix seconds, UTC; it is sent later as the failed_at query value.
                _failedGateways.Add(new FailedGateway(gatewayUUID, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                return true;
            }
        }

        public void ClearFailedGateways()
        {
            lock (_failedGatewaysLock)
                _failedGateways.Clear();
        }

    }


}
