using CliWrap;
using CliWrap.Buffered;
using TordeTra.Shared;

namespace MireZa.TordeTra.Main;

/// <summary>
/// Updates the OpenVPN Data Channel Offload driver when the bundled one (dco\&lt;arch&gt;\ovpn-dco.inf) is
/// newer than the installed one, through pnputil.
/// </summary>
public class DcoAdapterServiceManager
{
    private readonly Logger _logger;

    public DcoAdapterServiceManager(Logger logger)
    {
        _logger = logger;
    }

    public async Task CheckForUpgrade()
    {
        var inf = Path.Combine(DriverPackage.Folder("dco"), "ovpn-dco.inf");
        var bundled = DriverPackage.BundledVersion(inf);
        if (bundled == null)
        {
            _logger.Info("No DCO driver bundled - skipping DCO adapter check");
            return;
        }

        var installed = DriverPackage.InstalledVersion("OpenVPN Data Channel Offload");
        if (installed == null || bundled <= installed)
        {
            _logger.Info($"DCO adapter not installed or up to date ({installed})");
            return;
        }

        var result = await Cli.Wrap("pnputil").WithArguments(["/add-driver", inf, "/install"])
            .WithValidation(CommandResultValidation.None).ExecuteBufferedAsync();
        _logger.Info($"DCO adapter {installed} -> {bundled}: exit code {result.ExitCode}");
    }
}
