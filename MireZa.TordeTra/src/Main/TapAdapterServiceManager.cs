using CliWrap;
using CliWrap.Buffered;
using TordeTra.Shared;

namespace MireZa.TordeTra.Main;

/// <summary>
/// Updates the TAP-Windows adapter driver when the bundled one (tap\&lt;arch&gt;\OemVista.inf) is newer
/// than the installed one, with the driver tool shipped beside it (tapinstall.exe or devcon.exe).
/// </summary>
public class TapAdapterServiceManager
{
    private const string HardwareId = "tap0901";
    private readonly Logger _logger;

    public TapAdapterServiceManager(Logger logger)
    {
        _logger = logger;
    }

    public async Task CheckForTapAdapterUpgrade()
    {
        var folder = DriverPackage.Folder("tap");
        var tool = File.Exists(Path.Combine(folder, "tapinstall.exe")) ? DriverTool.TapInstall
            : File.Exists(Path.Combine(folder, "devcon.exe")) ? DriverTool.Devcon
            : DriverTool.None;
        if (tool == DriverTool.None)
        {
            _logger.Info("No TAP driver tool bundled - skipping TAP adapter check");
            return;
        }

        var inf = Path.Combine(folder, "OemVista.inf");
        var bundled = DriverPackage.BundledVersion(inf);
        var installed = DriverPackage.InstalledVersion("TAP-Windows Adapter");
        if (bundled == null || installed == null || bundled <= installed)
        {
            _logger.Info($"TAP adapter is up to date (installed {installed}, bundled {bundled})");
            return;
        }

        var exe = Path.Combine(folder, tool == DriverTool.TapInstall ? "tapinstall.exe" : "devcon.exe");
        var result = await Cli.Wrap(exe).WithArguments(["update", inf, HardwareId])
            .WithWorkingDirectory(folder).WithValidation(CommandResultValidation.None).ExecuteBufferedAsync();
        _logger.Info($"TAP adapter {installed} -> {bundled}: exit code {result.ExitCode}");
    }
}
