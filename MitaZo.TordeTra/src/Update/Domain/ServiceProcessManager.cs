/*
 * Stops running client processes before an update is installed, and reads the state of the Windows
 * service named by TORDETRA_SERVICE_NAME. StopTordeTraComponentsAsync waits briefly, calls
 * StopClientProcessesAsync, then waits five seconds more; the service itself is never stopped.
 * Each process is first asked to close its main window and is killed if it has not exited within
 * five seconds. Failures are logged and reported as false rather than thrown.
 */
using System.Diagnostics;
using System.ServiceProcess;
using TordeTra.Shared;

namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// Manages TordeTra service and client processes during updates
/// </summary>
public class ServiceProcessManager
{
    private const string TORDETRA_SERVICE_NAME = "MireZa";
    private const string TORDETRA_CLIENT_PROCESS_NAME = "TordeTra";
    
    private readonly Logger _logger;

    public ServiceProcessManager(Logger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Stop the TordeTra client components gracefully
    /// </summary>
    /// <returns>True if stop initiated successfully</returns>
    public async Task<bool> StopTordeTraComponentsAsync(CancellationToken cancellationToken = default)
    {
        // Starts true and is ANDed with the client-stop result, so any partial failure turns it
        // false.
        bool success = true;
        
        try
        {
            _logger.Info("Stopping TordeTra components for update installation");
            
            // First, try to stop any client processes
            await Task.Delay(300, cancellationToken);
            success &= await StopClientProcessesAsync(cancellationToken);
            
            // Then, give the components time to settle
            await Task.Delay(5000, cancellationToken);
            
            _logger.Info($"TordeTra components stopped: {(success ? "Success" : "Partial failure")}");
            return success;
        }
        catch (Exception ex)
        {
            // Cancellation during either delay also lands here, as TaskCanceledException, and is
            // reported as false rather than rethrown.
            _logger.Warn($"Error stopping TordeTra components: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Stop TordeTra client processes
    /// </summary>
    /// <returns>True if all processes were stopped</returns>
    public async Task<bool> StopClientProcessesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            Process[] processes = Process.GetProcessesByName(TORDETRA_CLIENT_PROCESS_NAME);
            
            // Finding no matching processes counts as success.
            if (processes.Length == 0)
            {
                _logger.Debug("No TordeTra client processes found");
                return true;
            }

            _logger.Info($"Found {processes.Length} TordeTra client process(es) to stop");
            
            // A process that fails to stop makes the overall result false, but the loop still
            // tries every remaining process.
            bool allStopped = true;
            foreach (var process in processes)
            {
                try
                {
                    _logger.Debug($"Stopping process: {process.ProcessName} (PID: {process.Id})");
                    // CloseMainWindow only posts a close request. A process without a main window
                    // ignores it, so it reaches Kill after the five-second wait.
                    process.CloseMainWindow();
                    
                    // Wait a bit for graceful shutdown
                    if (!await WaitForProcessExitAsync(process, TimeSpan.FromSeconds(5), cancellationToken))
                    {
                        _logger.Warn($"Process {process.Id} did not close gracefully, killing it");
                        process.Kill();
                        // A second five-second wait follows Kill. A process still alive after it
                        // throws, and the catch below turns that into allStopped = false.
                        if (!await WaitForProcessExitAsync(process, TimeSpan.FromSeconds(5), cancellationToken))
                            throw new System.TimeoutException("still running after kill");
                    }
                    
                    _logger.Debug($"Process {process.Id} stopped");
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Failed to stop process {process.Id}: {ex.Message}");
                    allStopped = false;
                }
                finally
                {
                    process.Dispose();
                }
            }

            return allStopped;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Error stopping client processes: {ex.Message}");
            return false;
        }
    }

    private async Task<bool> WaitForProcessExitAsync(Process process, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Elapsed time is checked before each 100 ms delay, so the wait can run past the timeout
        // by up to one poll.
        var startTime = DateTime.Now;
        
        while (!process.HasExited && (DateTime.Now - startTime) < timeout)
        {
            // A cancellation already requested returns false here; one raised during the delay
            // throws from Task.Delay instead.
            if (cancellationToken.IsCancellationRequested)
                return false;
            
            await Task.Delay(100, cancellationToken);
        }
        
        // HasExited is read again after the loop, so a process that exits exactly at the timeout
        // still counts as exited.
        return process.HasExited;
    }

    /// <summary>
    /// Gets the current status of the TordeTra service
    /// </summary>
    public ServiceStatus GetServiceStatus()
    {
        try
        {
            using var sc = new ServiceController(TORDETRA_SERVICE_NAME);
            return new ServiceStatus
            {
                ServiceName = TORDETRA_SERVICE_NAME,
                Status = sc.Status,
                IsRunning = sc.Status == ServiceControllerStatus.Running
            };
        }
        catch (Exception ex)
        {
            // Any failure yields a Stopped, not-running status that carries the error message,
            // instead of an exception.
            _logger.Warn($"Could not get service status: {ex.Message}");
            return new ServiceStatus
            {
                ServiceName = TORDETRA_SERVICE_NAME,
                Status = ServiceControllerStatus.Stopped,
                IsRunning = false,
                Error = ex.Message
            };
        }
    }
}

/// <summary>
/// Represents the status of a Windows service
/// </summary>
public class ServiceStatus
{
    public required string ServiceName { get; set; }
    public required ServiceControllerStatus Status { get; set; }
    public required bool IsRunning { get; set; }
    /// <summary>
    /// Set only when the status could not be read; in that case Status reports Stopped without that
    /// state having been observed.
    /// </summary>
    public string? Error { get; set; }
}
