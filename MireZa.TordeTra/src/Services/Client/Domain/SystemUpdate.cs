using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TordeTra.Shared;
using MireZa.TordeTra.Main;

namespace MireZa.TordeTra.Services.Client.Domain
{
    /// <summary>
    /// Service for checking available Windows updates.
    /// Uses the Windows Update COM API to determine if updates are available.
    /// </summary>
    public class SystemUpdate
    {
        private readonly InternetConnection _internetConnection;
        private readonly Logger _logger;

        /// <summary>
        /// Constructor for SystemUpdate
        /// </summary>
        public SystemUpdate(InternetConnection internetConnection, Logger logger)
        {
            _internetConnection = internetConnection;
            _logger = logger;
        }

        /// <summary>
        /// Checks if Windows updates are available.
        /// Waits for internet connection before checking.
        /// </summary>
        /// <returns>True if updates are available, False otherwise</returns>
        public async Task<bool> CheckForUpdatesAsync()
        {
            // Only run on Windows
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return false;
            }

            try
            {
                // Wait until internet is available
                await _internetConnection.WaitUntilInternetIsAvailable(0, 0);

                return await PerformUpdateCheck();
            }
            catch (Exception ex)
            {
                if (await _internetConnection.InternetConnectionStatus())
                {
                    _logger.Error(ex);
                    return false;
                }
                else
                {
                    await _internetConnection.WaitUntilInternetIsAvailable(0, 0);
                    return await PerformUpdateCheck();
                }
            }
        }

        /// <summary>
        /// Actually check for updates via Windows Update COM API.
        /// Uses dynamic invocation to avoid a compile-time dependency on the Windows Update interop types.
        /// </summary>
        private async Task<bool> PerformUpdateCheck()
        {
            try
            {
                // A null type means the Windows Update Agent is not registered on this machine, so
                // no updates are reported.
                var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                if (sessionType == null)
                {
                    _logger.Info("Windows Update COM interface not available");
                    return false;
                }

                dynamic session = Activator.CreateInstance(sessionType);
                // The search covers only software that is not yet installed. This call blocks the
                // thread until Windows Update answers, because PerformUpdateCheck has no await
                // inside it.
                dynamic result = session.CreateUpdateSearcher().Search("IsInstalled=0 and Type='Software'");
                int updateCount = result.Updates.Count;

                return updateCount > 0;
            }
            catch (COMException ex)
            {
                _logger.Info("COM error while checking for Windows updates");
                _logger.Info(ex);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Info("Error while checking for Windows updates");
                _logger.Info(ex);
                return false;
            }
        }
    }
}
