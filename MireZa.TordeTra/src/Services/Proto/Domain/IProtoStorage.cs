/*
 * Stores an agent name and gateway UUID pair, a persistence flag and a GUID.
 */
namespace MireZa.TordeTra.Services.Proto.Domain;

public interface IProtoStorage
{
    void SetConnectionData(string agentName, string gatewayUUID);
    string[] GetConnectionData();
    string GetAgentName();
    void SetPersistent(bool persistent);
    bool GetPersistent();
    string GetGuid();
    void SetGuid(string guid);
}
