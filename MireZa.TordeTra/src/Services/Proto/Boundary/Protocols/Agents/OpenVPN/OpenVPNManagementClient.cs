/*
 * Talks to OpenVPN's management interface over a loopback TCP connection. ConnectAsync must run
 * first: it answers the password prompt, enables state notifications, and starts a background read
 * loop that logs each line and parses >STATE: lines. CONNECTED completes a pending
 * SoftRestartAsync with true, while EXITING or AUTH_FAILED completes it with false and raises
 * OnUnexpectedState. All writes share one semaphore, so commands from different callers never
 * interleave.
 */
using TordeTra.Shared;
using System.Net.Sockets;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.OpenVPN;

public class OpenVPNManagementClient : IDisposable
{
    private readonly Logger _logger;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private TcpClient? _tcp;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private CancellationTokenSource? _readLoopCts;
    private Task? _readLoopTask;
    private TaskCompletionSource<bool>? _softRestartTcs;
    private bool _disposed;

    public event Action? OnUnexpectedState;

    public bool IsConnected => _tcp?.Connected ?? false;

    public OpenVPNManagementClient(Logger logger)
    {
        _logger = logger;
    }

    public async Task ConnectAsync(int port, string password)
    {
        _tcp = new TcpClient();
        await _tcp.ConnectAsync("127.0.0.1", port);
        var stream = _tcp.GetStream();
        _reader = new StreamReader(stream);
        _writer = new StreamWriter(stream) { AutoFlush = true };

        // Password prompt: ">INFO:OpenVPN Management Interface Version N -- type 'help' for more info\r\nENTER PASSWORD:"
        // No trailing \r\n after "ENTER PASSWORD:" so StreamReader.ReadLine() would block forever.
        // Read char-by-char until we see ':'.
        var passwordPrompt = await ReadUntilAsync(stream, ':', 5000);
        _logger.OvpnOutput("mgmt< " + passwordPrompt.Trim());

        await _writer.WriteLineAsync(password);
        _logger.OvpnOutput("mgmt> [password]");

        // The reply to the password is only logged. State notifications are requested right after
        // it.
        var authResult = await _reader.ReadLineAsync();
        _logger.OvpnOutput("mgmt< " + authResult);

        await SendCommandAsync("state on");

        _readLoopCts = new CancellationTokenSource();
        _readLoopTask = ReadLoopAsync(_readLoopCts.Token);
    }

    /// <summary>
    /// Reads one byte at a time so that nothing past the delimiter is taken from the stream,
    /// leaving it for the StreamReader. Each byte is cast straight to a char. It stops at the
    /// delimiter or end of stream, and throws once timeoutMs passes.
    /// </summary>
    private static async Task<string> ReadUntilAsync(NetworkStream stream, char delimiter, int timeoutMs)
    {
        var byteBuffer = new byte[1];
        var sb = new System.Text.StringBuilder();
        using var cts = new CancellationTokenSource(timeoutMs);
        int bytesRead;
        char c;
        do
        {
            bytesRead = await stream.ReadAsync(byteBuffer, 0, 1, cts.Token);
            if (bytesRead == 0) break;
            c = (char)byteBuffer[0];
            sb.Append(c);
        }
        while (c != delimiter);
        return sb.ToString();
    }

    /// <summary>
    /// Ends on cancellation, on end of stream when ReadLineAsync returns null, or on any read
    /// error. After that no state events are raised.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _reader != null)
            {
                var line = await _reader.ReadLineAsync(ct);
                if (line == null) break;

                _logger.OvpnOutput("mgmt< " + line);

                if (line.StartsWith(">STATE:"))
                    HandleStateNotification(line);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            _logger.Debug("Management read loop ended: " + e.Message);
        }
    }

    /// <summary>
    /// For "&gt;STATE:12345,CONNECTED,SUCCESS", the content splits into three parts and parts[1] is
    /// "CONNECTED". Lines with fewer than two fields are ignored.
    /// </summary>
    private void HandleStateNotification(string line)
    {
        // Format: >STATE:timestamp,STATE_NAME,...
        var content = line.Substring(">STATE:".Length);
        var parts = content.Split(',');
        if (parts.Length < 2) return;

        var state = parts[1];

        if (state == "CONNECTED")
        {
            // TrySetResult does not throw when the source is already completed by an earlier
            // notification. When no soft restart is pending, the source is null and nothing
            // happens.
            _softRestartTcs?.TrySetResult(true);
        }
        else if (state == "EXITING" || state == "AUTH_FAILED")
        {
            _softRestartTcs?.TrySetResult(false);
            OnUnexpectedState?.Invoke();
        }
    }

    public async Task SendCommandAsync(string cmd)
    {
        // Before ConnectAsync has created the writer, commands are silently dropped.
        if (_writer == null) return;
        await _writeLock.WaitAsync();
        try
        {
            _logger.OvpnOutput("mgmt> " + cmd);
            await _writer.WriteLineAsync(cmd);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<bool> SoftRestartAsync(int timeoutMs)
    {
        // Created before the signal is sent so that a fast CONNECTED is not missed.
        // RunContinuationsAsynchronously keeps the awaiting code off the read-loop thread.
        _softRestartTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        await SendCommandAsync("signal SIGUSR1");

        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            // The delay and its token share the same timeout. A timeout therefore yields false,
            // whether it shows up as the delay finishing or as a cancellation.
            var completed = await Task.WhenAny(_softRestartTcs.Task, Task.Delay(timeoutMs, cts.Token));
            if (completed == _softRestartTcs.Task)
                return await _softRestartTcs.Task;
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            _softRestartTcs = null;
        }
    }

    public async Task SendSigterm()
    {
        // SIGTERM makes OpenVPN exit cleanly on its own.
        await SendCommandAsync("signal SIGTERM");
    }

    /// <summary>
    /// Cancels the read loop and waits up to 2 s for it before disposing the reader, writer and
    /// socket it uses. Errors from that wait are swallowed, and a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _readLoopCts?.Cancel();
        try { _readLoopTask?.Wait(2000); } catch { }
        _reader?.Dispose();
        _writer?.Dispose();
        _tcp?.Dispose();
        _readLoopCts?.Dispose();
        _writeLock.Dispose();
    }
}
