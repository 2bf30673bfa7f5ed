/*
 * Starts the service process by initialising Sentry error reporting, creating a file logger, and
 * building a generic host that runs MireZaService under the Windows service manager. One
 * MireZaService singleton serves both as a resolvable service and as the hosted service. Failures
 * during startup or while running are reported and logged instead of being rethrown. The reporter
 * is disposed last.
 */
using System.Reflection;
using TordeTra.Shared;
using MireZa.TordeTra;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace MireZa;

public class Program
{
    /// <summary>
    /// Sets up crash reporting and the log, then runs the Windows service host until it stops.
    /// </summary>
    public static async Task Main(string[] args)
    {
        // Version can be null, which leaves the release tag ending in "@".
        string productVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();

        var sentry = Sentry.SentrySdk.Init(o =>
        {
            o.Dsn = "https://public-key@sentry.example/1";
            o.Release = $"MireZa@{productVersion}";
            o.Environment = "production";
            o.AutoSessionTracking = true;
            o.IsGlobalModeEnabled = true;
            o.SendDefaultPii = false;
            // A rate of zero turns off performance tracing, so only errors and sessions are sent.
            o.TracesSampleRate = 0;
            o.AttachStacktrace = true;
            o.MaxBreadcrumbs = 100;
            // Limits how long the disposal at the end of Main waits to flush queued events.
            o.ShutdownTimeout = TimeSpan.FromSeconds(3);
            o.CacheDirectoryPath = @"C:\ProgramData\TordeTra\sentry-cache\service";
        });

        try
        {
            Sentry.SentrySdk.ConfigureScope(scope => { scope.SetTag("component", "service"); });

            // The logger is created before the host so the catch block can still log if building
            // the host fails.
            var logger = new ServiceLogger("ServiceLog_", "ServiceLogs", AppDomain.CurrentDomain.BaseDirectory);

            try
            {
                await Host.CreateDefaultBuilder(args)
                    .UseWindowsService(options =>
                    {
                        options.ServiceName = "MireZa";
                    })
                    .ConfigureServices((_, services) =>
                    {
                        services.AddDataProtection();
                        services.AddSingleton<Logger>(logger);
                        services.AddSingleton<MireZaService>();
                        // Resolving the registered singleton keeps one shared instance rather than
                        // creating a second one for hosting.
                        services.AddHostedService(provider => provider.GetRequiredService<MireZaService>());
                        // Suspend and resume reach a Windows service only through its lifetime.
                        if (WindowsServiceHelpers.IsWindowsService())
                            services.AddSingleton<IHostLifetime, PowerEventsLifetime>();
                    })
                    .Build()
                    .RunAsync();
            }
            catch (Exception e)
            {
                // The exception is not rethrown, so Main still ends normally after logging it.
                Sentry.SentrySdk.CaptureException(e);
                logger.Info("Error occured during starting service");
                logger.Error(e);
            }
        }
        finally
        {
            // This runs even when creating the logger throws, so queued events are still flushed.
            sentry?.Dispose();
        }
    }
}
