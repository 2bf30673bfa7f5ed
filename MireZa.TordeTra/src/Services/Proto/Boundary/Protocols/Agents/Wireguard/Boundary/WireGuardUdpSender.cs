/*
 * Sends one UDP datagram to a fixed gateway endpoint and waits for a single reply, using a new
 * socket for each call.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TordeTra.Shared;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary
{
    public class MessageLengthTooLongException : Exception
    {
        public MessageLengthTooLongException(string message) : base(message)
        {
        }
    }

    public sealed class WireGuardUdpSender : IWireGuardUdpSender
    {
        private readonly Logger _logger;
        private readonly IPEndPoint _remoteEndpoint;
        private const int MessageLimit = 1400; // WireGuard limit 1420
        private const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C); // -1744830452

        public WireGuardUdpSender(Logger logger, string ipAdress, int remotePort)
        {
            _logger = logger;
            _remoteEndpoint = new IPEndPoint(IPAddress.Parse(ipAdress), remotePort);
        }

        /// <summary>
        /// Messages over 1400 bytes are rejected before any socket is created. The timeout covers
        /// only the receive; when it elapses, ReceiveAsync throws OperationCanceledException to the
        /// caller.
        /// </summary>
        public async Task<byte[]> SendAndReceive(byte[] message, TimeSpan timeout)
        {
            if (message.Length > MessageLimit)
            {
                throw new MessageLengthTooLongException("MessageLengthTooLongException");
            }

            // A new client per call binds its own ephemeral local port, so each call receives only
            // datagrams sent to that port.
            using var udpClient = new UdpClient();

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // prevent ICMP port unreachable from throwing a stray connection reset exception
                udpClient.Client.IOControl(SIO_UDP_CONNRESET, new byte[4], null);
            }

            using var cts = new CancellationTokenSource(timeout);
            await udpClient.SendAsync(message, message.Length, _remoteEndpoint);
            _logger.Info("Sent, waiting for response...");
            var result = await udpClient.ReceiveAsync(cts.Token);
            // Returns the payload of the first datagram that arrives on the socket.
            return result.Buffer;
        }
    }
}
