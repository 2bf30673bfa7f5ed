/*
 * Declares tunnel byte counters; a null result means none are available.
 */
namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

public interface IWireguardStatistic
{
    (ulong BytesReceived, ulong BytesSent)? GetStatistics();
}
