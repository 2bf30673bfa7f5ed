/*
 * Chooses the WireGuard backend for the running OS: a service-controller-backed manager on
 * Windows, and the CLI-based Linux manager elsewhere; a single object serves both returned roles.
 */
using TordeTra.Shared;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

internal static class WireGuardPlatform
{
    internal static (IWireGuardManager manager, IWireguardStatistic statistic) CreateManager(Logger logger)
    {
        if (OperatingSystem.IsWindows())
        {
            var windows = new WireGuardWindowsManager(logger, new WireGuardServiceController(logger));
            return (windows, windows);
        }

        var linux = new WireGuardLinuxManager(logger);
        return (linux, linux);
    }
}
