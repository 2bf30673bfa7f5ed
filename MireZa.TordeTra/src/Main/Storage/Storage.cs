/*
 * Keeps the service's settings and per-user refresh tokens in one file whose JSON content is
 * encrypted with a data protector. Every public method takes the instance lock and reads the whole
 * file. Setters change a field and write the whole object back, so each update is a
 * read-modify-write that cannot interleave with another one on the same instance. Reads that fail,
 * hit an empty file or cannot be decrypted keep a copy of the old file and replace it with fresh
 * defaults, so callers get default values instead of an exception.
 */
using System.Text.Json;
using TordeTra.Shared;
using TordeTra.Shared.API;
using MireZa.TordeTra.Main.Storage.Models;
using MireZa.TordeTra.Services.Auth.Domain;
using MireZa.TordeTra.Services.Client.Domain;
using MireZa.TordeTra.Services.Proto.Domain;
using Microsoft.AspNetCore.DataProtection;

namespace MireZa.TordeTra.Main.Storage;

/// <summary>
/// Implements the auth, protocol and client storage interfaces over a single file at path, with one
/// instance serving all three.
/// </summary>
public class Storage(string path, Logger logger, IDataProtector protector) : IAuthStorage, IProtoStorage, IClientStorage
{
    private readonly Logger _logger = logger;
    private readonly string _path = path;
    private readonly IDataProtector _protector = protector;
    /// <summary>
    /// An IOException is retried for at most this many attempts in total, waiting RetryDelayMs
    /// between them: at most two 100 ms pauses before the third failure propagates.
    /// </summary>
    private const int MaxRetries = 3;
    private const int RetryDelayMs = 100;
    /// <summary>
    /// Guards only calls on this instance; it does not coordinate with other instances or processes
    /// that use the same file.
    /// </summary>
    private readonly object _fileLock = new object();

    public void SetConnectionData(string agentName, string gatewayUUID)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.AgentName = agentName;
            fileResult.GatewayUUID = gatewayUUID;
            WriteFile(fileResult);
        }
    }

    /// <summary>
    /// Returns [AgentName, GatewayUUID], or two empty strings when no agent name is stored, as
    /// after ClearConnectionData.
    /// </summary>
    public string[] GetConnectionData()
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            if (fileResult.AgentName != null)
                return new[] { fileResult.AgentName, fileResult.GatewayUUID! };
            return new[] { "", "" };
        }
    }

    public string? GetAgentName()
    {
        lock (_fileLock)
        {
            return ReadFile().AgentName;
        }
    }

    public string GetClientID()
    {
        lock (_fileLock)
        {
            return ReadFile().ClientID;
        }
    }

    public void SetTeamName(string teamName)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.TeamName = teamName;
            WriteFile(fileResult);
        }
    }

    public string? GetTeamName()
    {
        lock (_fileLock)
        {
            return ReadFile().TeamName;
        }
    }

    public void SetUserName(string userName)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.UserName = userName;
            WriteFile(fileResult);
        }
    }

    public string? GetUserName()
    {
        lock (_fileLock)
        {
            return ReadFile().UserName;
        }
    }

    /// <summary>
    /// Upserts by SID: an entry with the same UserSid, compared ordinally and case-sensitively, has
    /// its token, team and user UUID replaced; otherwise a new entry is appended, and a null list
    /// becomes a list of one.
    /// </summary>
    public void SetRefreshToken(string userSid, string token, string teamName, string userUUID)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            if (fileResult.RefreshTokens != null)
            {
                var isUpdated = false;
                foreach (var item in fileResult.RefreshTokens)
                    if (item.UserSid == userSid)
                    {
                        item.Token = token;
                        item.TeamName = teamName;
                        item.UserUUID = userUUID;
                        isUpdated = true;
                        break;
                    }

                if (!isUpdated)
                    fileResult.RefreshTokens
                        .Add(new RefreshTokenStorage(userSid, token, teamName, userUUID));
            }
            else
            {
                fileResult.RefreshTokens = new List<RefreshTokenStorage>
                {
                    new(userSid, token, teamName, userUUID)
                };
            }

            WriteFile(fileResult);
        }
    }

    /// <summary>
    /// Returns the stored entry for the SID or throws NoSuchTokenException, including when the list
    /// is null; a file that failed to read also ends here, because ReadFile reset it to an empty
    /// list.
    /// </summary>
    public RefreshTokenStorage GetRefreshToken(string userSid)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            if (fileResult.RefreshTokens != null)
                foreach (var item in fileResult.RefreshTokens)
                    if (item.UserSid == userSid)
                        return item;
            throw new NoSuchTokenException("NoSuchTokenException");
        }
    }

    public string GetUserUUID(string userSid)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            if (fileResult.RefreshTokens != null)
                foreach (var item in fileResult.RefreshTokens)
                    if (item.UserSid == userSid)
                        return item.UserUUID;
            throw new NoSuchTokenException("NoSuchTokenException");
        }
    }

    public string GetAppVersion()
    {
        lock (_fileLock)
        {
            return ReadFile().AppVersion!;
        }
    }

    public void SetAppVersion(string appVersion)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.AppVersion = appVersion;
            WriteFile(fileResult);
        }
    }

    public string GetDeviceUUID()
    {
        lock (_fileLock)
        {
            return ReadFile().DeviceUUID!;
        }
    }

    public void SetDeviceUUID(string deviceUUID)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.DeviceUUID = deviceUUID;
            WriteFile(fileResult);
        }
    }

    public string GetUserSid()
    {
        lock (_fileLock)
        {
            return ReadFile().UserSid;
        }
    }

    public void SetPersistent(bool persistent)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.Persistent = persistent;
            WriteFile(fileResult);
        }
    }

    public bool GetPersistent()
    {
        lock (_fileLock)
        {
            return ReadFile().Persistent;
        }
    }

    public bool GetSIDProblem()
    {
        lock (_fileLock)
        {
            return ReadFile().SidProblem;
        }
    }

    public void SetSIDProblem(bool value)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.SidProblem = value;
            WriteFile(fileResult);
        }
    }

    public void SetGuid(string guid)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.Guid = guid;
            WriteFile(fileResult);
        }
    }

    public string GetGuid()
    {
        lock (_fileLock)
        {
            return ReadFile().Guid;
        }
    }

    public void SetAuthorizationDetails(string clientID, string userSid)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.ClientID = clientID;
            fileResult.UserSid = userSid;
            WriteFile(fileResult);
        }
    }

    /// <summary>
    /// Removes the first entry for the SID; the break ends the loop right after the removal,
    /// because continuing to enumerate a modified List throws. The file is rewritten even if
    /// nothing matched.
    /// </summary>
    public void ClearLoginData(string userSid)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            if (fileResult.RefreshTokens != null)
                foreach (var item in fileResult.RefreshTokens)
                    if (item.UserSid == userSid)
                    {
                        fileResult.RefreshTokens.Remove(item);
                        break;
                    }

            WriteFile(fileResult);
        }
    }

    public void ClearConnectionData()
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.AgentName = null;
            fileResult.GatewayUUID = null;
            WriteFile(fileResult);
        }
    }

    public void SetPreUpdateState(PreUpdateState state)
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.PreUpdateState = state;
            WriteFile(fileResult);
        }
    }

    public PreUpdateState? GetPreUpdateState()
    {
        lock (_fileLock)
        {
            return ReadFile().PreUpdateState;
        }
    }

    public void ClearPreUpdateState()
    {
        lock (_fileLock)
        {
            var fileResult = ReadFile();
            fileResult.PreUpdateState = null;
            WriteFile(fileResult);
        }
    }

    /// <summary>
    /// The whole temp-write-and-move is retried as one unit on IOException, and the existing file
    /// is replaced only by a fully written temp file.
    /// </summary>
    private void WriteFile(object json)
    {
        RetryFileOperation(() =>
        {
            // Atomic write: serialize to a temp file then move into place, so a
            // crash mid-write never leaves a truncated/partial file.
            var tempPath = _path + ".tmp";
            // The stored text is the protector's output, not readable JSON; only an IDataProtector
            // with the same purpose and keys can read it back.
            File.WriteAllText(tempPath, _protector.Protect(JsonSerializer.Serialize(json)));
            File.Move(tempPath, _path, true);
        });
    }

    /// <summary>
    /// Returns the current contents and never null. A missing file yields fresh defaults written to
    /// disk; an empty file, a null result, repeated IOExceptions, failed decryption or any other
    /// exception each go through PreserveAndRecreate with a reason tag. A write that fails inside
    /// that recovery is not caught here and reaches the caller.
    /// </summary>
    private StorageType ReadFile()
    {
        try
        {
            if (!File.Exists(_path))
            {
                _logger.Info("Creating storage file (no existing file - first run or fresh install)");
                return CreateAndWriteNewStorage();
            }

            var jstore = RetryFileOperation(() => File.ReadAllText(_path));
            if (string.IsNullOrWhiteSpace(jstore))
            {
                _logger.Warn("Storage file is empty - session lost, re-creating");
                return PreserveAndRecreate("empty");
            }

            // Unprotect throws CryptographicException when the text was protected with other keys
            // or has been altered; that exception is caught separately below and gets its own
            // reason tag.
            jstore = _protector.Unprotect(jstore);
            // A file whose decrypted content is the JSON literal null deserializes to null and is
            // handled just below.
            var result = JsonSerializer.Deserialize<StorageType>(jstore);
            if (result == null)
            {
                _logger.Warn("Storage file deserialized to null - session lost, re-creating");
                return PreserveAndRecreate("null");
            }

            return result;
        }
        catch (IOException ex)
        {
            _logger.Warn($"Storage file IO failed after {MaxRetries} retries: {ex.Message}");
            return PreserveAndRecreate("io");
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            _logger.Warn("Storage file could not be decrypted (" +
                         ex.GetType().Name +
                         ") - session lost, re-creating");
            return PreserveAndRecreate("undecryptable");
        }
        catch (Exception ex)
        {
            _logger.Warn("Storage file unreadable - session lost, re-creating");
            _logger.Info(ex);
            return PreserveAndRecreate("unreadable");
        }
    }

    /// <summary>
    /// Retry file operations after a short fixed delay for locked file errors.
    /// </summary>
    private T RetryFileOperation<T>(Func<T> operation)
    {
        // Three attempts: at i = 0 and i = 1 an IOException is caught, logged and followed by a
        // 100 ms sleep; at i = 2 the filter is false, so that IOException propagates to the
        // caller. Other exception types are never retried.
        for (var i = 0; i < MaxRetries; i++)
            try
            {
                return operation();
            }
            catch (IOException) when (i < MaxRetries - 1)
            {
                _logger.Debug($"Storage file locked, retry {i + 1}/{MaxRetries}");
                Thread.Sleep(RetryDelayMs);
            }

        return operation(); // Final attempt, let exception propagate
    }

    /// <summary>
    /// Adapts an Action to the generic retry by returning a dummy value.
    /// </summary>
    private void RetryFileOperation(Action operation)
    {
        RetryFileOperation(() =>
        {
            operation();
            return true;
        });
    }

    /// <summary>
    /// Preserve the unreadable file as &lt;path&gt;.bad-&lt;reason&gt; for later diagnosis,
    /// then recreate it fresh.
    /// </summary>
    private StorageType PreserveAndRecreate(string reason)
    {
        // Copying first keeps the bad file for diagnosis; a failed copy, as when the file is
        // missing, is only logged, so recreation still happens. With path x and reason
        // undecryptable the copy is x.bad-undecryptable, overwriting any earlier copy with the
        // same reason.
        try
        {
            var bad = _path + ".bad-" + reason;
            RetryFileOperation(() => File.Copy(_path, bad, true));
            _logger.Info("Preserved unreadable storage as " + Path.GetFileName(bad));
        }
        catch (Exception ex)
        {
            _logger.Debug("Could not preserve unreadable storage: " + ex.Message);
        }

        return CreateAndWriteNewStorage();
    }

    /// <summary>
    /// Writes the defaults at once, so the next read finds a readable file instead of repeating
    /// recovery.
    /// </summary>
    private StorageType CreateAndWriteNewStorage()
    {
        var result = new StorageType();
        WriteFile(result);
        return result;
    }
}
