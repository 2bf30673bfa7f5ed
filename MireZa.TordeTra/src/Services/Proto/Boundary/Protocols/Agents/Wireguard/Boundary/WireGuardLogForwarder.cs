using System.Text;
using TordeTra.Shared;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

// Forwards the ring in <configDir>/log.bin through Logger.WgOutput. The layout:
// a uint magic, then the uint record index one past the newest entry; each of
// the MaxLines slots holds a long seq followed by a NUL-terminated UTF-8 line,
// and seq == 0 is an unpublished slot.
internal sealed class WireGuardLogForwarder
{
    /// <summary>
    /// Checked before the index is trusted; a file with any other first uint is ignored.
    /// </summary>
    private const uint Magic = 0x0BAD_BABE;
    private const int MaxLines = 2048;
    private const int LineLength = 512;
    /// <summary>
    /// 8-byte seq plus 512 line bytes = 520 bytes per slot; slot 3 starts at 8 + 3 * 520 = 1568.
    /// </summary>
    private const int EntrySize = sizeof(long) + LineLength;
    private const int HeaderSize = 8;
    private const int PollMs = 1000;

    // an unpublished slot this close to the index is waited for on the next
    // poll; unpublished slots further behind are skipped
    private const uint UnpublishedTolerance = 8;

    private readonly Logger _logger;
    private readonly string _logPath;
    private CancellationTokenSource _cts;
    private Task _loop;
    private uint _forwarded;

    /// <summary>
    /// The log file sits next to the config; with a bare file name the directory is empty and
    /// log.bin is resolved against the working directory.
    /// </summary>
    public WireGuardLogForwarder(Logger logger, string configPath)
    {
        _logger = logger;

        var dir = Path.GetDirectoryName(configPath) ?? string.Empty;
        _logPath = Path.Combine(dir, "log.bin");

        // entries already in the ring were produced by sessions that are gone;
        // starting at the current index avoids replaying them after a restart
        _forwarded = ReadNextIndex();
    }

    public void Start()
    {
        var cts = new CancellationTokenSource();
        // Only the first Start creates a loop; later calls discard their token source until
        // StopAsync clears the field.
        if (Interlocked.CompareExchange(ref _cts, cts, null) is not null)
        {
            cts.Dispose();
            return;
        }

        _loop = Task.Run(() => RunAsync(cts.Token));
    }

    public async Task StopAsync()
    {
        var cts = Interlocked.Exchange(ref _cts, null);
        if (cts is null)
            return;

        var loop = Interlocked.Exchange(ref _loop, null);
        try
        {
            cts.Cancel();
        }
        catch
        {
            // already cancelled and disposed
        }

        if (loop is not null)
        {
            try
            {
                await loop;
            }
            catch (Exception e)
            {
                _logger.Debug(e);
            }
        }

        cts.Dispose();
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                Drain();
            }
            catch (Exception e)
            {
                _logger.Info(e);
            }

            try
            {
                // Cancellation during the wait ends the loop; the final Drain below still forwards
                // lines written before the stop.
                await Task.Delay(PollMs, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        try
        {
            Drain();
        }
        catch (Exception e)
        {
            _logger.Debug(e);
        }
    }

    private uint ReadNextIndex()
    {
        try
        {
            if (!File.Exists(_logPath))
                return 0;

            using var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = new byte[HeaderSize];
            if (stream.Read(header, 0, HeaderSize) != HeaderSize || !TryReadHeader(header, out var next))
                return 0;

            return next;
        }
        catch (Exception e)
        {
            _logger.Debug(e);
            return 0;
        }
    }

    private static bool TryReadHeader(byte[] data, out uint nextIndex)
    {
        nextIndex = 0;
        if (data.Length < HeaderSize || BitConverter.ToUInt32(data, 0) != Magic)
            return false;

        nextIndex = BitConverter.ToUInt32(data, 4);
        return true;
    }

    private void Drain()
    {
        if (!File.Exists(_logPath))
            return;

        byte[] data;
        using (var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // The whole file is read in one pass so the header and slots come from one snapshot; a
            // short read leaves zeros, which look like unpublished slots.
            data = new byte[stream.Length];
            var read = 0;
            while (read < data.Length)
            {
                var n = stream.Read(data, read, data.Length - read);
                if (n == 0)
                    break;
                read += n;
            }
        }

        if (!TryReadHeader(data, out var end))
            return;

        // the index went backwards - the file was recreated, re-read it from its start
        if (end < _forwarded)
            _forwarded = 0;

        var start = _forwarded;
        // never replay more than one lap of the ring
        if (end > MaxLines && end - MaxLines > start)
            start = end - MaxLines;

        for (var index = start; index < end; index++)
        {
            // The index grows without bound and is mapped to a slot by modulo; a slot outside the
            // read data is skipped.
            var offset = HeaderSize + (int)(index % MaxLines) * EntrySize;
            if (offset + EntrySize > data.Length)
                continue;

            var seq = BitConverter.ToInt64(data, offset);
            // Waiting stops at the first unpublished slot, so later lines of this poll are
            // forwarded next time, in order.
            if (seq == 0 && end - index <= UnpublishedTolerance)
            {
                // slot claimed but not published yet - pick it up next poll
                _forwarded = index;
                return;
            }

            // an unpublished slot beyond the tolerance is skipped
            if (seq != 0)
            {
                var message = ReadLine(data, offset + sizeof(long));
                if (message.Length > 0)
                    _logger.WgOutput(message);
            }
        }

        _forwarded = end;
    }

    private static string ReadLine(byte[] data, int off)
    {
        var i = off;
        // A line with no NUL ends after 512 bytes or at the end of the data.
        var max = Math.Min(off + LineLength, data.Length);
        while (i < max && data[i] != 0)
            i++;

        return Encoding.UTF8.GetString(data, off, i - off);
    }
}
