/*
 * Declares one send that returns the reply bytes, bounded by a timeout.
 */
namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

public interface IWireGuardUdpSender
{
    Task<byte[]> SendAndReceive(byte[] message, TimeSpan timeout);
}
