using System.Net;
using System.Net.Sockets;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

/// <summary>
/// The AllowedIPs line: the allowed CIDRs (IPv4 and IPv6) minus the disallowed ones, as the
/// smallest set of CIDRs that covers what is left, comma-joined. A bare address counts as a host
/// CIDR; entries that do not parse are left out.
/// </summary>
public class WireGuardAllowedIpsCalculator
{
    private readonly record struct Cidr(UInt128 Address, int Prefix, int Bits)
    {
        public UInt128 Last => Address | HostMask(Prefix, Bits);

        public bool Overlaps(Cidr other) =>
            Bits == other.Bits && Address <= other.Last && other.Address <= Last;

        public bool Within(Cidr other) =>
            Bits == other.Bits && other.Address <= Address && Last <= other.Last;

        public override string ToString()
        {
            var bytes = new byte[Bits / 8];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)(Address >> (8 * (bytes.Length - 1 - i)));
            return $"{new IPAddress(bytes)}/{Prefix}";
        }
    }

    public string Calculate(IEnumerable<string> allowed, string[] disallowed)
    {
        var excluded = disallowed.Select(Parse).OfType<Cidr>().ToList();
        var result = new List<Cidr>();

        foreach (var cidr in allowed.Select(Parse).OfType<Cidr>())
            result.AddRange(Subtract(cidr, excluded));

        // A range already covered by a wider one is dropped.
        var distinct = result.Distinct()
            .Where(c => !result.Any(o => o != c && c.Within(o)))
            .OrderBy(c => c.Bits).ThenBy(c => c.Address).ThenBy(c => c.Prefix);
        return string.Join(",", distinct);
    }

    /// <summary>
    /// Halves the range around each excluded one until no part of it is left inside.
    /// </summary>
    private static IEnumerable<Cidr> Subtract(Cidr cidr, List<Cidr> excluded)
    {
        var hit = excluded.FirstOrDefault(e => e.Overlaps(cidr));
        if (hit == default)
        {
            yield return cidr;
            yield break;
        }
        if (cidr.Within(hit))
            yield break;

        var prefix = cidr.Prefix + 1;
        var lower = cidr with { Prefix = prefix };
        var upper = cidr with { Address = cidr.Address | (UInt128.One << (cidr.Bits - prefix)), Prefix = prefix };
        foreach (var part in Subtract(lower, excluded).Concat(Subtract(upper, excluded)))
            yield return part;
    }

    private static Cidr? Parse(string entry)
    {
        var parts = entry.Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var ip))
            return null;

        var bits = ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
        var prefix = bits;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > bits))
            return null;

        UInt128 address = 0;
        foreach (var b in ip.GetAddressBytes())
            address = (address << 8) | b;
        // Host bits are cleared, so 10.0.0.5/24 is 10.0.0.0/24.
        return new Cidr(address & ~HostMask(prefix, bits), prefix, bits);
    }

    private static UInt128 HostMask(int prefix, int bits) =>
        prefix >= bits ? UInt128.Zero : (UInt128.One << (bits - prefix)) - 1;
}
