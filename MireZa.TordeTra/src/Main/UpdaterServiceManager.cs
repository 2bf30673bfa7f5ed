using System.ServiceProcess;
using TordeTra.Shared;

namespace MireZa.TordeTra.Main;

/// <summary>
/// After an installation, restarts the updater's Windows service ("MitaZo") so that the build
/// just installed runs; a stopped updater is started. Where there is no service control manager
/// the call throws and the caller logs it.
/// </summary>
public class UpdaterServiceManager
{
    private const string UpdaterServiceName = "MitaZo";
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(30);
    private readonly Logger _logger;

    public UpdaterServiceManager(Logger logger)
    {
        _logger = logger;
    }

    public void CheckForUpdaterUpgrade()
    {
        using var service = new ServiceController(UpdaterServiceName);
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, StateTimeout);
        }

        service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, StateTimeout);
        _logger.Info("Updater service restarted on the installed build");
    }
}
