using Microsoft.Win32;
using TordeTra.Shared;

namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// Keeps TordeTra.exe from starting while an update installs: an Image File Execution Options
/// entry names a debugger that does not exist, so Windows refuses to start the client.
/// </summary>
public class ExecutionBlocker
{
    private const string ImageOptionsKey =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\TordeTra.exe";

    private readonly Logger _logger;

    public ExecutionBlocker(Logger logger)
    {
        _logger = logger;
    }

    public void Block()
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(ImageOptionsKey);
            key.SetValue("Debugger", "TordeTraUpdateInProgress.exe");
            _logger.Info("Client start blocked during update");
        }
        catch (Exception ex)
        {
            _logger.Warn("Could not block client start: " + ex.Message);
        }
    }

    /// <summary>
    /// Also removes a block left behind by an interrupted install.
    /// </summary>
    public void Unblock()
    {
        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(ImageOptionsKey, false);
            _logger.Debug("Client start unblocked");
        }
        catch (Exception ex)
        {
            _logger.Warn("Could not unblock client start: " + ex.Message);
        }
    }
}
