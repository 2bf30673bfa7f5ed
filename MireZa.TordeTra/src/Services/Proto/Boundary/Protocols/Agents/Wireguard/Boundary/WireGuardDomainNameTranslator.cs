using System.Net;
using System.Net.Sockets;
using TordeTra.Shared;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

/// <summary>
/// Resolves the split-tunnel domain lists into host CIDRs (/32 for IPv4, /128 for IPv6). A name
/// that does not resolve is logged and left out.
/// </summary>
public class WireGuardDomainNameTranslator
{
    private readonly Logger _logger;

    public WireGuardDomainNameTranslator(Logger logger)
    {
        _logger = logger;
    }

    public async Task<(IEnumerable<string> AllowedIps, IEnumerable<string> DisallowedIps)> Translate(
        IEnumerable<string> allowedDomains, IEnumerable<string> disallowedDomains)
    {
        return (await Resolve(allowedDomains), await Resolve(disallowedDomains));
    }

    private async Task<IEnumerable<string>> Resolve(IEnumerable<string> domains)
    {
        var cidrs = new List<string>();
        foreach (var domain in domains)
        {
            try
            {
                foreach (var address in await Dns.GetHostAddressesAsync(domain))
                    cidrs.Add(address.AddressFamily == AddressFamily.InterNetworkV6 ? $"{address}/128" : $"{address}/32");
            }
            catch (Exception e)
            {
                _logger.Info($"WG domain {domain} not resolved: {e.Message}");
            }
        }
        return cidrs.Distinct();
    }
}
