/*
 * Entry point that starts crash reporting with the Sentry SDK, picks a log folder, checks the
 * data-protection keys, and then runs a Windows-service host with UpdaterService as its hosted
 * service. The logger built here is registered as the singleton Logger, so the service and this
 * startup code write to the same logs. Host failures are reported and logged rather than rethrown,
 * and the outer finally disposes the SDK on every exit path.
 */
using System.Reflection;
using TordeTra.Shared;
using TordeTra.Shared.Models;
using TordeTra.Shared.Storage;
using MitaZo.TordeTra;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MitaZo;

public class Program
{
    public static async Task Main(string[] args)
    {
        // Version can be null, and the release tag is then just "MitaZo@" with nothing after it.
        string productVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();

        var sentryEnv = "production";
        var sentry = Sentry.SentrySdk.Init(o =>
        {
            o.Dsn = "https://public-key@sentry.example/1";
            o.Release = $"MitaZo@{productVersion}";
            o.Environment = sentryEnv;
            o.AutoSessionTracking = true;
            o.IsGlobalModeEnabled = true;
            o.SendDefaultPii = false;
            // A zero sample rate sends no performance traces; errors and session data are still
            // reported.
            o.TracesSampleRate = 0;
            o.AttachStacktrace = true;
            o.MaxBreadcrumbs = 100;
            o.ShutdownTimeout = TimeSpan.FromSeconds(3);
            o.CacheDirectoryPath = @"C:\ProgramData\TordeTra\sentry-cache\updater";
        });

        try
        {
            Sentry.SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("component", "updater");
            });

            // MitaZo runs from MireZa/service subdirectory
            var serviceFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "service");
            // Falls back to the executable's own folder when the sibling service folder does not
            // exist.
            var logBaseDir = Directory.Exists(serviceFolder) ? serviceFolder : AppDomain.CurrentDomain.BaseDirectory;
            var logger = new ServiceLogger("UpdaterLog_", "UpdaterLogs", logBaseDir);

            // Validate DataProtection security - shared folder must be secure
            var dataProtectionVerifier = new DataProtectionVerifier(logger);
            // Runs before the host is built, so an exception here skips the host entirely and
            // reaches only the outer finally.
            dataProtectionVerifier.ValidateAllKeys();

            try
            {
                await Host.CreateDefaultBuilder(args)
                    .UseWindowsService(options =>
                    {
                        options.ServiceName = "MitaZo";
                    })
                    .ConfigureServices((_, services) =>
                    {
                        // Configure DataProtection for sensitive data storage
                        services.AddDataProtection();

                        services.AddSingleton<Logger>(logger);
                        // Required by Windows Service — do not remove
                        services.AddHostedService<UpdaterService>();
                    })
                    .Build()
                    .RunAsync();
            }
            catch (Exception e)
            {
                // Errors from building or running the host end here; Main then returns normally
                // after the finally disposes the SDK.
                Sentry.SentrySdk.CaptureException(e);
                logger.Info("Error occured during starting service");
                logger.Error(e);
            }
        }
        finally
        {
            sentry?.Dispose();
        }
    }
}
