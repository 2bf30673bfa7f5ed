/*
 * Carries text messages between processes over two named pipes: an inbound server pipe that is
 * only read and an outbound client pipe that is only written. Messages are UTF-8 lines ended by
 * '\n', whose fields are split on ';' with the command first. Reading runs ListeningToServer,
 * decoder, _readBuffer, ProcessBuffer, _messageQueue and DequeueLatest, returning one message per
 * call. Writing goes through SendMessageToClient, which reconnects when needed.
 * CreateListenableServer must succeed before WaitForConnection or ListeningToServer.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace TordeTra.Shared;

public class Sender
{
    private const char MESSAGE_DELIMITER = '\n';
    /// <summary>
    /// Neither delimiter is escaped, so parameters must not contain ';' or '\n'.
    /// </summary>
    private const char PARAM_DELIMITER = ';';

    private readonly PipeStorage _pipeStorage;
    private readonly Logger _logger;
    private readonly CmdClient _cmdClient;

    // Pipes
    private NamedPipeServerStream? _listenableServer;
    private NamedPipeClientStream? _writableClient;

    // Pipe names
    private string _logName;
    private string _serverName;
    private string _clientName;

    // Message buffer
    private readonly StringBuilder _readBuffer = new StringBuilder();
    // Keeps the bytes of a UTF-8 character split across two reads until the rest arrives.
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// Holds complete messages waiting to be returned, each split on ';' with the command at index
    /// 0. The queue persists across calls to ListeningToServer.
    /// </summary>
    private readonly Queue<string[]> _messageQueue = new Queue<string[]>();

    public Sender(
        Logger logger,
        CmdClient cmdClient,
        PipeStorage pipeStorage,
        string logName,
        string serverName,
        string clientname)
    {
        _logger = logger;
        _cmdClient = cmdClient;
        _pipeStorage = pipeStorage;

        _logName = logName;
        _serverName = serverName;
        _clientName = clientname;

    }

    /// <summary>
    /// Creates the inbound pipe with up to 3 server instances, a 16384-byte input buffer and a
    /// 1024-byte output buffer, and saves the name used through PipeStorage. Returns false only
    /// when both the plain name and a suffixed retry fail.
    /// </summary>
    public bool CreateListenableServer()
    {
        _logger.Debug("***** Creating Pipe *****");

        try
        {
            if (!OperatingSystem.IsWindows())
            {
                // Pipes are Unix sockets here: they take no ACL, so the socket file's rights are
                // opened instead.
                _listenableServer = new NamedPipeServerStream(_serverName, PipeDirection.In, 3, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 16384, 1024);
                _cmdClient.ChangeSocketRights();
                _pipeStorage.SetPipeName(_serverName);
                return true;
            }

            PipeSecurity pipeSecurity = new PipeSecurity();
            // Authenticated users get read/write access, so processes of ordinary logged-on
            // accounts can open the pipe.
            SecurityIdentifier authenticatedUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            pipeSecurity.SetAccessRule(new PipeAccessRule(authenticatedUsersSid, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

            string pipeName = _serverName;
            _logger.Info(pipeName);
            _listenableServer = NamedPipeServerStreamAcl.Create(
                pipeName,
                PipeDirection.In,
                3,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                16384,
                1024,
                pipeSecurity,
                HandleInheritability.None,
                0
            );

            _pipeStorage.SetPipeName(pipeName);
            return true;
        }
        catch (Exception exception)
        {
            // Because of more services
            try
            {
                // Retry for a name already in use: a 6-character random suffix is added, e.g.
                // TordeTraPipe becomes TordeTraPipeK3Z9QA. The storage file then holds the
                // suffixed name.
                PipeSecurity pipeSecurity = new PipeSecurity();
                SecurityIdentifier authenticatedUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                pipeSecurity.SetAccessRule(new PipeAccessRule(authenticatedUsersSid, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

                string pipeName = _serverName + RandomString(6);
                _logger.Info(pipeName);
                _listenableServer = NamedPipeServerStreamAcl.Create(
                    pipeName,
                    PipeDirection.In,
                    3,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    16384,
                    1024,
                    pipeSecurity,
                    HandleInheritability.None,
                    0
                );

                _pipeStorage.SetPipeName(pipeName);
                return true;
            }
            catch (Exception)
            {
                // The logged exception is the first attempt's; the retry's own exception is
                // discarded.
                _logger.Debug(_logName + " - Creating pipe - ", exception);
            }
        }
        return false;
    }

    // A service writes from several threads (app and updater messengers): one connection is made
    // and one message written at a time, or a second connection takes the messages the peer never reads.
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool CreateWritableClient()
    {
        // A live connection is reused. Otherwise any stale client is disposed and dropped before a
        // fresh one is made.
        if (_writableClient != null && _writableClient.IsConnected)
        {
            _logger.Debug("Using existing connection");
            return true;
        }

        try
        {
            if (_writableClient != null)
            {
                try
                {
                    _writableClient.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Error disposing old client: {ex.Message}");
                }
                finally
                {
                    _writableClient = null;
                }
            }

            _logger.Info($"Connecting to pipe {_clientName}");

            _writableClient = new NamedPipeClientStream(".", _clientName, PipeDirection.Out);
            // Waits up to 5000 ms for the peer's server pipe. A timeout throws, and the catch
            // leaves _writableClient null and returns false.
            _writableClient.Connect(5000);

            _logger.Info($"Successfully connected to pipe");

            return true;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to create writable client: {ex.Message}");
            try { _writableClient?.Dispose(); } catch { }
            _writableClient = null;
            return false;
        }
    }

    /// <summary>
    /// The old connection is closed, so the next send connects to the new name rather than the
    /// previous peer.
    /// </summary>
    public void SetClientName(string clientName)
    {
        _logger.Info($"Updating client pipe name from {_clientName} to {clientName}");

        try { _writableClient?.Dispose(); } catch { }
        _writableClient = null;

        _clientName = clientName;
    }

    // Listenable Server Methods

    public void WaitForConnection()
    {
        // Blocks until a peer connects; if CreateListenableServer has not succeeded,
        // _listenableServer is null here.
        _listenableServer.WaitForConnection();
    }

    public void DisconnectListenableServer()
    {
        if (_listenableServer != null)
            _listenableServer.Disconnect();
    }

    public bool IsListenableServerConnected()
    {
        try
        {
            if (_listenableServer != null)
                return _listenableServer.IsConnected;
        }
        catch (Exception exception)
        {
            _logger.Info(exception);
        }
        return false;
    }

    public string? GetImpersonationUserName()
    {
        try
        {
            // Any failure, such as having no connected peer, is logged and gives null.
            if (_listenableServer != null)
                return _listenableServer.GetImpersonationUserName();
        }
        catch (Exception exception)
        {
            _logger.Info(exception);
        }
        return null;
    }

    // Message Handling

    public async Task<string[]?> ListeningToServer(CancellationToken stoppingToken)
    {
        // One read can carry several lines, so messages left over from an earlier read are served
        // before reading again.
        if (_messageQueue.Count > 0)
            return DequeueLatest();

        var buffer = new byte[512];

        while (!stoppingToken.IsCancellationRequested)
        {
            // Cancellation ends the read with an OperationCanceledException that propagates to the
            // caller. Zero bytes means the peer closed its end; that, like leaving the loop,
            // returns one empty string.
            int bytesRead = await _listenableServer!.ReadAsync(buffer, 0, buffer.Length, stoppingToken);

            if (bytesRead == 0)
                return new string[] { "" };

            // The decoder keeps the bytes of a split character. If a 3-byte "€" arrives as 2 + 1
            // bytes, the first read decodes none of it and the next read yields the whole
            // character.
            var chunk = new char[_decoder.GetCharCount(buffer, 0, bytesRead)];
            _decoder.GetChars(buffer, 0, bytesRead, chunk, 0);
            _readBuffer.Append(chunk);
            ProcessBuffer();

            if (_messageQueue.Count > 0)
                return DequeueLatest();
        }

        return new string[] { "" };
    }

    /// <summary>
    /// Removes the whole queue, returns one message and requeues the rest in order. Only the oldest
    /// message's command is deduplicated: its newest occurrence is returned and its older ones are
    /// dropped. Example: [A;1], [B], [A;2], [C] returns [A;2] and leaves [B], [C], while a repeated
    /// [B] would stay.
    /// </summary>
    private string[] DequeueLatest()
    {
        if (_messageQueue.Count == 0)
            return new string[] { "" };

        // Snapshot all queued messages
        var snapshot = _messageQueue.ToList();
        _messageQueue.Clear();

        // Drop messages whose command matches the oldest message,
        // but keep the *newest* occurrence of that command.
        var firstCommand = snapshot[0].Length > 0 ? snapshot[0][0] : "";
        int keepIndex = 0;

        for (int i = 1; i < snapshot.Count; i++)
        {
            if (snapshot[i].Length > 0 && snapshot[i][0] == firstCommand)
            {
                _logger.Debug($"{_logName} - Skipping duplicate command '{firstCommand}' at index {keepIndex}, newer one found at index {i}");
                keepIndex = i;
            }
        }

        var result = snapshot[keepIndex];

        // Re-enqueue all other messages
        for (int i = 0; i < snapshot.Count; i++)
        {
            if (i == keepIndex)
                continue;

            // skip the older occurrences of that command
            if (i < keepIndex &&
                snapshot[i].Length > 0 &&
                snapshot[i][0] == firstCommand)
                continue;

            _messageQueue.Enqueue(snapshot[i]);
        }

        if (keepIndex > 0)
            _logger.Info($"{_logName} - Deduplicated command '{firstCommand}', removed {keepIndex} older instance(s)");

        return result;
    }


    /// <summary>
    /// Splits the buffer on '\n'; every part but the last ended with a delimiter and is a complete
    /// message. Example: "status;ok\nconn" queues ["status","ok"] and keeps "conn" for the next
    /// read. A buffer ending in '\n' leaves an empty last part, so the buffer empties. Empty lines
    /// are skipped.
    /// </summary>
    private void ProcessBuffer()
    {
        var data = _readBuffer.ToString();
        var parts = data.Split(MESSAGE_DELIMITER);

        // Process all complete messages (all but the last part)
        for (int i = 0; i < parts.Length - 1; i++)
        {
            var message = parts[i];
            if (!string.IsNullOrEmpty(message))
            {
                var messageParts = message.Split(PARAM_DELIMITER);
                try
                {
                    // A connect message logs its first parameter. One with no parameter throws
                    // inside the try, skips the log and is still queued.
                    if (messageParts[0] == "connect")
                        _logger.Info($"{_logName} - Service received: {messageParts[1]} {messageParts[0]}");
                    else
                    {
                        _logger.Info($"{_logName} - Service received: {messageParts[0]}");
                        _logger.Debug($"{_logName} - Full command: {message}");
                    }
                }
                catch (Exception) { }
                _messageQueue.Enqueue(messageParts);
            }
        }

        // Keep the last incomplete part
        _readBuffer.Clear();
        var lastPart = parts[parts.Length - 1];
        if (!string.IsNullOrEmpty(lastPart))
            _readBuffer.Append(lastPart);
    }

    /// <summary>
    /// Clears text, pending decoder bytes and queued messages together, so nothing from the
    /// previous connection joins the next one.
    /// </summary>
    public void ClearReadBuffer()
    {
        _readBuffer.Clear();
        _decoder.Reset();
        _messageQueue.Clear();
    }

    /// <summary>
    /// Shares the instance lock with CreateWritableClient, and the nested call re-enters that lock.
    /// If reconnecting fails, _writableClient is null, Write throws and the inner catch only logs.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void SendMessageToClient(string message)
    {
        try
        {
            if (_writableClient == null || !_writableClient.IsConnected)
            {
                CreateWritableClient();
            }

            try
            {
                string messageWithDelimiter = message + MESSAGE_DELIMITER;
                // Messages containing a token are logged only by a label; others are logged with
                // their email addresses masked by LogMask.
                _logger.Debug($"{_logName} - Sending respond message - {(message.Contains("autoLoginToken") || message.Contains("issuedToken") ? "autoLoginToken/issueAccessToken" : LogMask.Emails(message))}");
                byte[] buffer = Encoding.UTF8.GetBytes(messageWithDelimiter);
                _writableClient.Write(buffer, 0, buffer.Length);
                _writableClient.Flush();

                if (message.Contains("autoLoginToken") || message.Contains("issuedToken"))
                    _logger.Info($"{_logName} - Succesfully sent respond message - autoLoginToken/issueAccessToken");
                else
                {
                    string[] messageParts = new[] { "unknown" };
                    try
                    {
                        messageParts = message.Split(PARAM_DELIMITER);
                        if (messageParts.Length == 0)
                        {
                            messageParts = new[] { "unknown" };
                        }
                    }
                    catch (Exception) { }

                    _logger.Info($"{_logName} - Succesfully sent respond message {messageParts[0]}");
                }
            }
            catch
            {
                _logger.Debug($"{_logName} - Can not send respond message");
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex);
            _logger.Debug($"{_logName} - Application is not available");
        }
    }

    public void StopListenableServer()
    {
        try
        {
            if (_listenableServer.IsConnected)
            {
                _listenableServer.Disconnect();
            }
        }
        catch (Exception) { }

        try
        {
            _listenableServer.Dispose();
            _listenableServer.Close();
        }
        catch (Exception) { }
    }

    public void StopWritableClient()
    {
        try
        {
            _writableClient.Dispose();
            _writableClient.Close();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Each character is drawn from 36 letters and digits by the cryptographic generator, so six
    /// characters give 36^6 = 2,176,782,336 possible suffixes.
    /// </summary>
    private string RandomString(int length)
    {
        return new string(
            Enumerable.Repeat(
                "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789",
                length
            )
            .Select(
                s => s[RandomNumberGenerator.GetInt32(s.Length)]
            ).ToArray()
        );
    }

    /// <summary>
    /// Sends a real "ping" line, which the peer receives as a message, because a write is what
    /// reveals a closed peer. IOException and the other listed failures mean not connected.
    /// </summary>
    public bool IsWritableClientConnected()
    {
        try
        {
            if (_writableClient == null || !_writableClient.IsConnected)
            {
                return false;
            }

            var ping = Encoding.UTF8.GetBytes("ping" + MESSAGE_DELIMITER);
            _writableClient.Write(ping, 0, ping.Length);
            _writableClient.Flush();

            return true;
        }
        catch (IOException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (Exception ex)
        {
            _logger?.Warn("Unexpected exception in CheckConnection: " + ex.Message);
            return false;
        }
    }
}
