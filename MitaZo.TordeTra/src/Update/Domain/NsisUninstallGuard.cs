/*
 * Scans the 64-bit HKLM Uninstall key for entries whose DisplayName contains "TordeTra" and that
 * have no WindowsInstaller value, then runs each one's uninstaller with /S and waits for it to
 * exit before moving to the next entry.
 */
using System.Diagnostics;
using Microsoft.Win32;
using TordeTra.Shared;

namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// Removes a TordeTra install made by the legacy NSIS installer: its uninstall entry is the one
/// without a WindowsInstaller value, and its uninstaller is run silently. The MSI install is left
/// alone.
/// </summary>
public class NsisUninstallGuard
{
    private readonly Logger _logger;

    public NsisUninstallGuard(Logger logger)
    {
        _logger = logger;
    }

    public async Task RemoveLegacyNsisInstallationAsync(CancellationToken cancellationToken)
    {
        // The 64-bit view makes a 32-bit process read the native Uninstall key instead of the
        // redirected one.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var uninstallKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        if (uninstallKey == null)
            return;

        foreach (var subKeyName in uninstallKey.GetSubKeyNames())
        {
            using var entry = uninstallKey.OpenSubKey(subKeyName);
            var displayName = entry?.GetValue("DisplayName")?.ToString();
            if (entry == null || string.IsNullOrEmpty(displayName) || !displayName.Contains("TordeTra") ||
                entry.GetValue("WindowsInstaller") != null)
                continue;

            // Only quotes at the ends are trimmed, so File.Exists finds the uninstaller only when
            // the value is a bare path.
            var uninstaller = entry.GetValue("UninstallString")?.ToString()?.Trim('"');
            if (string.IsNullOrEmpty(uninstaller) || !File.Exists(uninstaller))
            {
                _logger.Warn($"Legacy install {displayName} has no uninstaller");
                continue;
            }

            _logger.Info($"Removing legacy NSIS install {displayName}");
            using var process = Process.Start(new ProcessStartInfo(uninstaller, "/S") { UseShellExecute = false });
            // Cancelling ends this wait with OperationCanceledException and leaves any later
            // entries unprocessed; it does not stop the running uninstaller.
            await process!.WaitForExitAsync(cancellationToken);
            _logger.Info($"Legacy uninstaller exited with {process.ExitCode}");
        }
    }
}
