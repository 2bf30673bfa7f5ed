using System.Net.Sockets;
using TordeTra.Shared;

namespace MireZa.TordeTra.Main;

/// <summary>
/// Reachability probe: the internet counts as available when a TCP connection to the API host
/// opens, the one place this service must reach.
/// </summary>
public class InternetConnection
{
    private const int ProbeTimeoutMs = 3000;
    private const int DefaultIntervalMs = 1000;

    private readonly Logger _logger;
    private readonly Uri _apiUri;

    public InternetConnection(Logger logger, string apiUrl)
    {
        _logger = logger;
        _apiUri = new Uri(apiUrl);
    }

    public async Task<bool> InternetConnectionStatus()
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(ProbeTimeoutMs);
            await client.ConnectAsync(_apiUri.Host, _apiUri.Port, cts.Token);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Probes until the API host answers, pausing intervalMs between probes (0 means the default
    /// pause). retryAttempts 0 waits for ever; otherwise false comes back once the attempts are
    /// used up.
    /// </summary>
    public async Task<bool> WaitUntilInternetIsAvailable(int intervalMs = DefaultIntervalMs, int retryAttempts = 0)
    {
        int attempt = 0;
        while (!await InternetConnectionStatus())
        {
            attempt++;
            if (retryAttempts > 0 && attempt >= retryAttempts)
            {
                _logger.Info("Internet is not available");
                return false;
            }

            if (attempt == 1)
                _logger.Info("Waiting for internet connection");
            await Task.Delay(intervalMs > 0 ? intervalMs : DefaultIntervalMs);
        }

        return true;
    }
}
