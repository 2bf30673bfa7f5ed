/*
 * Checks whether a local tunnel address can reach a gateway by running the system ping tool.
 * PingAsync first has GetAdapter find an Up interface whose first IPv4 address equals the given
 * private IP, which on the first ping may also set that interface's metric through PowerShell.
 * Only then is the gateway pinged from that address. A missing interface surfaces as
 * NoAdapterException, which PingAsync turns into false like any other exception, so callers see
 * only true or false. A reply is judged from ping's output text, not its exit code.
 */
using TordeTra.Shared;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CliWrap;
using System.Data;
using CliWrap.Buffered;
using CliWrap.Builders;

namespace MireZa.TordeTra.Services.Proto.Domain
{
    /// <summary>
    /// Thrown by GetAdapter when no Up interface carries the requested IPv4 address; PingAsync
    /// catches it and logs at info level instead of error.
    /// </summary>
    public class NoAdapterException : Exception
    {
        public NoAdapterException(string message) : base(message) { }
    }

    public class PingAdapter
    {
        private Logger _logger;

        public PingAdapter(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns true only when the adapter lookup succeeds and the ping output shows a reply.
        /// firstPing gates the metric change, so later calls with firstPing false only confirm that
        /// the adapter is still present.
        /// </summary>
        public async Task<bool> PingAsync(string privateIp, string firstGatewayPrivateIp, bool firstPing, int? metric)
        {
            try
            {
                // The bool result is not used, because a failed lookup throws instead of returning
                // false.
                await GetAdapter(privateIp, firstPing, metric);

                var pingResult = await RunPing(OperatingSystem.IsWindows()
                    ? firstGatewayPrivateIp + " -l 0 -S " + privateIp + " -n 4"
                    : "-s 0 -I " + privateIp + " -c 4 " + firstGatewayPrivateIp);

                if (!pingResult)
                {
                    _logger.Info("Ping failed with mask");
                }
                
                return pingResult;
            }
            catch (NoAdapterException ex)
            {
                _logger.Info("PingAdapter - NoAdapterException");
                return false;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Validation is off, so a nonzero exit code does not throw. Stdout is captured for the
        /// reply check; stderr is captured but never read.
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

            // Windows prints "TTL=", iputils "ttl=".
            bool replied = bufferStr.Contains("TTL=", StringComparison.OrdinalIgnoreCase);

            // The raw output and exit code are logged only when there was no reply.
            if (!replied)
            {
                _logger.Debug($"Ping output (exit {result.ExitCode}): {bufferStr.Trim()}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only Up interfaces are scanned, and only the first IPv4 unicast address of each is
        /// compared. An exception while reading one interface is logged at debug level and the scan
        /// continues. The method returns true on a match and otherwise throws, so it never returns
        /// false.
        /// </summary>
        private async Task<bool> GetAdapter(string privateIp, bool firstPing, int? metric)
        {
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

                    var address = ipInfo.Address.ToString();

                    if (address == privateIp)
                    {
                        // A null metric leaves the interface untouched even on the first ping.
                        if (firstPing && metric != null)
                        {
                            await SetAdapterMetric(adapter, (int)metric);
                        }
                        return true;
                    }
                }
                catch (Exception e)
                {
                    _logger.Debug(e);
                }
            }

            throw new NoAdapterException("NoAdapterException");
        }

        /// <summary>
        /// Runs Set-NetIPInterface in PowerShell for the interface's IPv4 index. A nonzero exit
        /// code or an exception, such as an interface with no IPv4 properties, is logged as a
        /// warning and swallowed, so GetAdapter still reports the adapter as found.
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
                    _logger.Warn($"Command failed with exit code {result.ExitCode}. Error: {result.StandardError}");                
                }
            } catch (Exception e)
            {
                _logger.Warn("Failed setup priority " + e.Message);
            }
        }

        /// <summary>
        /// Reads the current IPv4 interface metric through Get-NetIPInterface and parses the
        /// trimmed output as an int. It returns -1 when the command fails, the output is empty or
        /// not a number, or an exception occurs.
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
                        _logger.Warn("Failed to parse metric value: " + metricOutput);
                    }
                }
                else
                {
                    _logger.Warn($"Command failed with exit code {result.ExitCode}. Error: {result.StandardError}");
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to get metric: " + e.Message);
            }

            return -1;
        }
    }
}
