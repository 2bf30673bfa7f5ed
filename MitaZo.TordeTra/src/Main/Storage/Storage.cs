using System.Text.Json;
using TordeTra.Shared;
using MitaZo.TordeTra.Client.Boundary;
using MitaZo.TordeTra.Main.Storage.Models;
using MitaZo.TordeTra.Update.Domain;
using Microsoft.AspNetCore.DataProtection;

namespace MitaZo.TordeTra.Main.Storage;

/// <summary>
/// File-based storage for the standalone AutoUpdater
/// Replaces database-based storage from main TordeTra application
/// </summary>
public class Storage : IClientStorage, IUpdaterStorage
{
    /// <summary>
    /// The lock is static, so every Storage instance in the process shares it, which matters when
    /// several instances point at the same path. Separate processes are not covered by it.
    /// </summary>
    private static readonly object _fileLock = new object();
    private readonly Logger _logger;
    private readonly IDataProtector _protector;
    private readonly string _path;

    public Storage(string path, Logger logger, IDataProtector protector)
    {
        _path = path;
        _logger = logger;
        _protector = protector;
    }

    public string GetChannel()
    {
        return ReadFile().Channel;
    }
    
    public void SetChannel(string channel)
    {
        // Each setter reads the whole file, changes one field and writes it back, all under the
        // lock, so two setters running at the same moment never lose one of the changes.
        lock (_fileLock)
        {
            var json = ReadFile(forUpdate: true);
            json.Channel = channel;
            WriteFile(json);
        }
    }
    
    public string GetDeviceUUID()
    {
        return ReadFile().DeviceUUID;
    }
    
    public void SetDeviceUUID(string deviceUUID)
    {
        lock (_fileLock)
        {
            var json = ReadFile(forUpdate: true);
            json.DeviceUUID = deviceUUID;
            WriteFile(json);
        }
    }
       
    /// <summary>
    /// Get pending update information for crash recovery
    /// </summary>
    public PendingUpdate? GetPendingUpdate()
    {
        return ReadFile().PendingUpdate;
    }

    /// <summary>
    /// Set pending update information (null to clear)
    /// </summary>
    public void SetPendingUpdate(PendingUpdate? pendingUpdate)
    {
        lock (_fileLock)
        {
            var json = ReadFile(forUpdate: true);
            json.PendingUpdate = pendingUpdate;
            WriteFile(json);
        }
    }

    private void WriteFile(object json)
    {
        lock (_fileLock)
        {
            // The whole JSON document is encrypted with the data protector, so the file is
            // unreadable without the same key ring.
            File.WriteAllText(_path, _protector.Protect(JsonSerializer.Serialize(json)));
        }
    }

    /// <summary>
    /// forUpdate is set by the setters, which write the result back.
    /// </summary>
    private StorageType ReadFile(bool forUpdate = false)
    {
        lock (_fileLock)
        {
            try
            {
                // A missing file is created at once with empty values, so the first read always
                // leaves a file on disk.
                if (!File.Exists(_path))
                {
                    // Ensure directory exists before creating the file (issue #317)
                    var storageDir = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(storageDir))
                    {
                        Directory.CreateDirectory(storageDir);
                    }

                    _logger.Info("Creating storage file in directory " + Path.GetDirectoryName(_path));
                    var newFile = new StorageType();
                    File.WriteAllText(_path, _protector.Protect(JsonSerializer.Serialize(newFile)));
                    return newFile;
                }

                var json = File.ReadAllText(_path);

                // An empty or whitespace-only file is treated the same as a missing one and
                // rewritten.
                if (string.IsNullOrWhiteSpace(json))
                {
                    _logger.Info("Storage file is empty. Re-creating.");
                    var newFile = new StorageType();
                    File.WriteAllText(_path, _protector.Protect(JsonSerializer.Serialize(newFile)));
                    return newFile;
                }

                json = _protector.Unprotect(json);
                
                // A file whose decrypted JSON is the literal null makes Deserialize return null,
                // and callers then fail on .Channel and similar.
                return JsonSerializer.Deserialize<StorageType>(json);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                _logger.Info($"Failed to decrypt storage file. {ex} Message: {ex.Message} Inner: {ex.InnerException}");
                try
                {
                    var newFile = new StorageType();
                    File.WriteAllText(_path, _protector.Protect(JsonSerializer.Serialize(newFile)));
                    return newFile;
                }
                catch (Exception e)
                {

                    // The message and inner exception logged here come from the decryption error,
                    // not from the write failure.
                    _logger.Info($"Failed to recreate storage file. {e} Message: {ex.Message} Inner: {ex.InnerException}");
                    return new StorageType();
                }
            }
            catch (Exception e)
            {
                // Any other read error returns empty state without overwriting the file, so the
                // file is kept for a later read; a setter gets the error instead, since writing
                // that empty state back would wipe the file.
                _logger.Info(e);
                if (forUpdate) throw;
                return new StorageType();
            }
        }
    }
}
