/*
 * Talks to a running OpenVPN process over its loopback management socket. ConnectAsync must run
 * first: it answers the password prompt, then starts a background loop that keeps reading output.
 * SendSigterm writes under a lock so writes never overlap. Dispose stops that loop before closing
 * the streams and socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TordeTra.Shared;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents;

public class OpenVPNManagementClient : IDisposable
{
    private readonly Logger _logger;
    private TcpClient? _tcp;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private CancellationTokenSource? _readLoopCts;
    private Task? _readLoopTask;
    private bool _disposed;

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
        // The prompt is read straight from the stream before the StreamReader reads anything, so
        // none of it sits in the reader's buffer; the reply line after the password is read and
        // discarded. If no ':' arrives within 5000 ms, the cancellation propagates to the caller.
        await ReadUntilAsync(stream, ':', 5000);
        await _writer.WriteLineAsync(password);
        await _reader.ReadLineAsync();
        _readLoopCts = new CancellationTokenSource();
        _readLoopTask = ReadLoopAsync(_readLoopCts.Token);
    }

    // Request a graceful disconnect.
    public async Task SendSigterm()
    {
        if (_writer == null) return;
        await _writeLock.WaitAsync();
        try
        {
            await _writer.WriteLineAsync("signal SIGTERM");
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // Reads bytes one-by-one so a slow/absent trailing '\n' after the delimiter
    // never stalls the method (the OpenVPN password prompt is ": " with no trailing newline).
    private static async Task<string> ReadUntilAsync(NetworkStream stream, char delimiter, int timeoutMs)
    {
        var byteBuffer = new byte[1];
        var sb = new StringBuilder();
        using var cts = new CancellationTokenSource(timeoutMs);
        while (true)
        {
            // Each byte becomes one char, so only single-byte text reads correctly; a zero-byte
            // read means the peer closed, and the text so far is returned.
            var n = await stream.ReadAsync(byteBuffer, 0, 1, cts.Token);
            if (n == 0) break;
            var c = (char)byteBuffer[0];
            sb.Append(c);
            if (c == delimiter) break;
        }
        return sb.ToString();
    }

    // Drains the management socket so OpenVPN's output buffer doesn't stall.
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _reader != null)
            {
                var line = await _reader.ReadLineAsync(ct);
                if (line == null) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.Debug("Management read loop ended: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // The flag makes repeated calls harmless; the read loop gets up to 2000 ms to finish, and
        // any error from that wait is ignored.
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
