using System.Runtime.Versioning;
using System.ServiceProcess;
using MireZa.TordeTra;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MireZa;

/// <summary>
/// The Windows service lifetime, with suspend and resume passed on to the service.
/// </summary>
[SupportedOSPlatform("windows")]
public class PowerEventsLifetime : WindowsServiceLifetime
{
    private readonly MireZaService _service;

    public PowerEventsLifetime(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor, MireZaService service)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        _service = service;
        CanHandlePowerEvent = true;
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        switch (powerStatus)
        {
            case PowerBroadcastStatus.Suspend:
                _service.EnterSleepMode().Wait();
                break;
            case PowerBroadcastStatus.ResumeSuspend:
            case PowerBroadcastStatus.ResumeAutomatic:
                _service.AwakeFromSleepMode();
                break;
        }

        return base.OnPowerEvent(powerStatus);
    }
}
