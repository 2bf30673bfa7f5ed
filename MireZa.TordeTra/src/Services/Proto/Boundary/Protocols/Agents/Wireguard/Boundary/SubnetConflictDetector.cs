using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TordeTra.Shared;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

/// <summary>
/// Checks the VPN subnet (client ip and mask) against the IPv4 networks of the interfaces that are
/// up. Loopback is skipped, and so is an interface that already holds the client ip: that is this
/// tunnel itself.
/// </summary>
public static class SubnetConflictDetector
{
    /// <summary>
    /// The clashing local network as "address/prefix", or null when none overlaps or the input does
    /// not parse.
    /// </summary>
    public static string? FindConflictingLocalSubnet(string ip, string mask, Logger logger)
    {
        try
        {
            if (!IPAddress.TryParse(ip, out var vpnIp) || !IPAddress.TryParse(mask, out var vpnMask))
                return null;
            var vpnPrefix = PrefixOf(vpnMask);

            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).ToList())
                .Where(addresses => !addresses.Any(a => a.Address.Equals(vpnIp)));

            foreach (var address in interfaces.SelectMany(a => a))
            {
                var prefix = address.PrefixLength;
                // Two networks overlap when the shorter prefix puts both in the same network.
                var common = Math.Min(prefix, vpnPrefix);
                if (Network(address.Address, common).Equals(Network(vpnIp, common)))
                    return $"{Network(address.Address, prefix)}/{prefix}";
            }
        }
        catch (Exception e)
        {
            logger.Debug(e);
        }
        return null;
    }

    private static int PrefixOf(IPAddress mask) =>
        System.Numerics.BitOperations.PopCount(ToUInt(mask));

    private static IPAddress Network(IPAddress address, int prefix)
    {
        var maskBits = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        var value = ToUInt(address) & maskBits;
        return new IPAddress([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
    }

    private static uint ToUInt(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
    }
}
