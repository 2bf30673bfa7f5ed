/*
 * Watches a tunnel by repeatedly pinging the gateway's private IP from the client's private IP in
 * a background loop, and raises OnTunnelFailed on the first failed check. Start launches
 * PingLoopAsync with a fresh token source. Each round waits for the interval or for
 * TriggerImmediateCheck, then finds the client's adapter (setting its metric once per Start) and
 * runs ping. A failed ping or an unexpected exception calls Stop before raising the event, so the
 * loop ends and Start must be called again to resume. Start, Stop, the loop and
 * TriggerImmediateCheck all share _cts, _pingTask, _wakeSignal and _adapterMetricSet.
 */
using TordeTra.Shared;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using System.Data;
using CliWrap.Buffered;
using CliWrap.Builders;

namespace MireZa.TordeTra.Services.Proto.Domain
{
    public class Pinger : IDisposable
    {
        private readonly Logger _logger;
        private readonly TimeSpan _interval;
        private readonly string _targetAddress;

        /// <summary>
        /// Created by Start and nulled by Stop; while it is null no loop is running and Stop
        /// returns at once.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// While non-null, further Start calls are ignored; Stop resets it so Start can launch a
        /// new loop.
        /// </summary>
        private Task _pingTask = null;
        private bool _disposed;
        /// <summary>
        /// Limits the metric change to the first successful adapter match after each Start instead
        /// of every round; Start and Stop reset it.
        /// </summary>
        private bool _adapterMetricSet = false;
        /// <summary>
        /// Ping output containing this text, compared case-insensitively, counts as a reply.
        /// </summary>
        private readonly string _replyMarker;
        /// <summary>
        /// Replaced at the start of each loop round. It is null before the first round and after
        /// Stop, which is why callers use ?.
        /// </summary>
        private TaskCompletionSource _wakeSignal = null!;

        /// <summary>
        /// Raised once per Start at most, and only after Stop has run, so a handler may call Start
        /// again and get a new loop.
        /// </summary>
        public event Action? OnTunnelFailed;

        public Pinger(Logger logger, string targetAddress, TimeSpan? interval = null)
        {
            _logger = logger;
            _targetAddress = targetAddress;
            _adapterMetricSet = false;
            // Example: a null interval gives one check about every 10 seconds, plus the time the
            // ping itself takes.
            _interval = interval ?? TimeSpan.FromSeconds(10);

            _replyMarker = "TTL=";
        }

        /// <summary>
        /// The addresses and metric are captured by the loop for its whole life; new values take
        /// effect only after Stop and a new Start.
        /// </summary>
        public void Start(string clientPrivateIp, string gwPrivateIp, int? metric)
        {
            if (_pingTask != null)
            {
                return;
            }

            _adapterMetricSet = false;
            _cts = new CancellationTokenSource();
            // The task is stored but not awaited; PingLoopAsync handles its own exceptions.
            _pingTask = PingLoopAsync(_cts.Token, clientPrivateIp, gwPrivateIp, metric);
        }

        /// <summary>
        /// Cancels the running round's delay, drops the loop reference so Start works again, and
        /// cancels the pending wake signal so a waiting WhenAny returns. A second call returns
        /// early because _cts is already null.
        /// </summary>
        public void Stop()
        {
            if (_cts == null)
            {
                return;
            }

            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
            _pingTask = null;
            _adapterMetricSet = false;
            // TrySetCanceled does nothing if TriggerImmediateCheck already completed the signal,
            // so it does not throw.
            _wakeSignal?.TrySetCanceled();
            _wakeSignal = null;
        }

        /// <summary>
        /// Ends the current round's wait early so the next check runs now. Several triggers within
        /// one round lead to a single check, and a trigger before the first round or after Stop
        /// does nothing.
        /// </summary>
        public void TriggerImmediateCheck()
        {
            _wakeSignal?.TrySetResult();
        }

        /// <summary>
        /// Each round waits, checks for cancellation, pings, checks for cancellation again, then
        /// ends the loop on failure. A normal success just starts the next round with a new wake
        /// signal.
        /// </summary>
        private async Task PingLoopAsync(CancellationToken cancellationToken, string clientPrivateIp, string gwPrivateIp, int? metric)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // RunContinuationsAsynchronously keeps the loop's continuation from running
                    // inline on the thread that calls TriggerImmediateCheck.
                    _wakeSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    var timerTask = Task.Delay(_interval, cancellationToken);
                    // WhenAny does not throw when the delay is cancelled; the token check below is
                    // what ends the loop after Stop.
                    await Task.WhenAny(timerTask, _wakeSignal.Task);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var pingResult = await PingAsync(clientPrivateIp, gwPrivateIp, metric);

                    // A Stop during the ping ends this loop; a failure then is no tunnel failure.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Stop runs before the event so that _pingTask is already null; a handler
                    // calling Start then starts a fresh loop instead of being ignored.
                    if (!pingResult)
                    {
                        Stop();
                        OnTunnelFailed?.Invoke();
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation caused by Stop ends the loop without raising OnTunnelFailed.
                    break;
                }
                catch (Exception)
                {
                    // Any other exception counts as a tunnel failure, the same as a ping with no
                    // reply.
                    Stop();
                    OnTunnelFailed?.Invoke();
                    break;
                }
            }
        }

        private async Task<bool> PingAsync(string clientPrivateIp, string gwPrivateIp, int? metric)
        {
            try
            {
                var foundAdapter = await FindAdapter(clientPrivateIp, metric);

                if (!foundAdapter)
                {
                    _logger.Info("Adapter not found for " + clientPrivateIp);
                    return false;
                }

                var pingResult = await RunPing(gwPrivateIp + " -l 0 -S " + clientPrivateIp + " -n 4");

                if (!pingResult)
                {
                    _logger.Info("Ping failed with mask - " + clientPrivateIp + " | " + gwPrivateIp);
                }
                
                return pingResult;
            }
            catch (Exception e)
            {
                _logger.Info(e);
                return false;
            }
        }

        /// <summary>
        /// Validation is off, so the exit code is ignored and only stdout decides the result;
        /// stderr is captured but not read.
        /// </summary>
        public async Task<bool> RunPing(string argument)
        {
            var stdOutBuffer = new StringBuilder();
            var stdErrBuffer = new StringBuilder();

            var result = await Cli.Wrap("ping")
                  .WithArguments(argument)
                  .WithValidation(CommandResultValidation.None)
                  .WithStandardOutputPipe(PipeTarget.ToStringBuilder(stdOutBuffer))
                  .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stdErrBuffer))
                  .ExecuteAsync();

            var bufferStr = stdOutBuffer.ToString();

            // Only a reply counts: loss, unreachable replies and errors have no "TTL=" in any
            // language.
            bool replied = bufferStr.Contains(_replyMarker, StringComparison.OrdinalIgnoreCase);
            if (!replied)
            {
                return false;
            }

            return true;
        }
        

        /// <summary>
        /// A malformed clientPrivateIp makes IPAddress.Parse throw before the scan, and PingAsync
        /// turns that into false. Only Up interfaces and the first IPv4 unicast address of each are
        /// checked, compared with IPAddress.Equals rather than as text. An exception on one
        /// interface is logged at debug level and skipped, and false is returned when nothing
        /// matches.
        /// </summary>
        private async Task<bool> FindAdapter(string clientPrivateIp, int? metric)
        {
            _logger.Debug("FindAdapter " + clientPrivateIp);

            var targetIp = IPAddress.Parse(clientPrivateIp);
            var adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in adapters.Where(x => x.OperationalStatus == OperationalStatus.Up))
            {
                try
                {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    var ipInfo = properties.UnicastAddresses.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);

                    if (ipInfo == null)
                    {
                        continue;
                    }

                    _logger.Info($"Adapter found: {adapter.Name} ({ipInfo.Address.ToString()}) finding {targetIp.ToString()}");

                    if (ipInfo.Address.Equals(targetIp))
                    {
                        _logger.Info($"Adapter found: {adapter.Name} ({ipInfo.Address})");
                        
                        // The flag is set even if SetAdapterMetric failed, because that method
                        // swallows its errors, so the metric is not retried until the next Start.
                        if (!_adapterMetricSet && metric != null)
                        {
                            await SetAdapterMetric(adapter, (int)metric);
                            _adapterMetricSet = true;
                        }

                        return true;
                    }
                } catch (Exception ex)
                {
                    _logger.Debug(ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Runs Set-NetIPInterface in PowerShell for the interface's IPv4 index. A nonzero exit
        /// code or an exception is logged at info level and not rethrown, so FindAdapter still
        /// returns true.
        /// </summary>
        private async Task SetAdapterMetric(NetworkInterface adapter, int newMetricValue)
        {
            try
            {
                int interfaceIndex = adapter.GetIPProperties().GetIPv4Properties().Index;

                var result = await Cli.Wrap("powershell.exe")
                    .WithArguments(args => args
                        .Add("-NoProfile")
                        .Add("-ExecutionPolicy")
                        .Add("Bypass")
                        .Add("-Command")
                        .Add($"Set-NetIPInterface -InterfaceIndex {interfaceIndex} -InterfaceMetric {newMetricValue}"))
                    .ExecuteBufferedAsync();

                _logger.Debug($"SetAdapterMetri to: {newMetricValue}");
                if (result.ExitCode == 0)
                {
                    _logger.Info($"Successfully set interface metric to {newMetricValue} for interface index {interfaceIndex}");
                    if (!string.IsNullOrEmpty(result.StandardOutput))
                    {
                        _logger.Debug($"Command output: {result.StandardOutput}");
                    }
                }
                else
                {
                    _logger.Info($"Command failed with exit code {result.ExitCode}. Error: {result.StandardError}");                
                }
            } catch (Exception e)
            {
                _logger.Info("Failed setup priority " + e.Message);
            }
        }

        /// <summary>
        /// Reads the IPv4 interface metric through Get-NetIPInterface. It returns -1 when the
        /// command fails, the output is empty or not a number, or an exception occurs.
        /// </summary>
        private async Task<int> GetAdapterMetric(NetworkInterface adapter)
        {
            try
            {
                int interfaceIndex = adapter.GetIPProperties().GetIPv4Properties().Index;

                _logger.Info($"Getting metric for interface index {interfaceIndex}");

                var result = await Cli.Wrap("powershell.exe")
                    .WithArguments(args => args
                        .Add("-NoProfile")
                        .Add("-ExecutionPolicy")
                        .Add("Bypass")
                        .Add("-Command")
                        .Add($"(Get-NetIPInterface -InterfaceIndex {interfaceIndex} -AddressFamily IPv4).InterfaceMetric"))
                    .ExecuteBufferedAsync();

                if (result.ExitCode == 0 && !string.IsNullOrEmpty(result.StandardOutput))
                {
                    var metricOutput = result.StandardOutput.Trim();
                    if (int.TryParse(metricOutput, out int currentMetric))
                    {
                        _logger.Info($"Current interface metric for index {interfaceIndex} is {currentMetric}");
                        return currentMetric;
                    }
                    else
                    {
                        _logger.Info("Failed to parse metric value: " + metricOutput);
                    }
                }
                else
                {
                    _logger.Info($"Command failed with exit code {result.ExitCode}. Error: {result.StandardError}");
                }
            }
            catch (Exception e)
            {
                _logger.Info("Failed to get metric: " + e.Message);
            }

            return -1;
        }

        /// <summary>
        /// Stops any running loop once; later calls return early because of _disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Stop();
            _disposed = true;
        }
    }
}
