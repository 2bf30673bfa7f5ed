using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;

namespace TordeTra.Shared.Storage;

/// <summary>
/// Checks the data-protection key folder before the host starts: on Unix the folder is closed to
/// other users, and every key file must be readable XML.
/// </summary>
public class DataProtectionVerifier
{
    private readonly Logger _logger;

    public DataProtectionVerifier(Logger logger)
    {
        _logger = logger;
    }

    public void ValidateAllKeys()
    {
        // Null on Windows services, whose keys are kept in the registry.
        var folder = FileSystemXmlRepository.DefaultKeyStorageDirectory;
        if (folder == null || !folder.Exists)
        {
            _logger.Info("DataProtection - no key folder to validate");
            return;
        }

        if (!OperatingSystem.IsWindows() && (folder.UnixFileMode & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite | UnixFileMode.OtherRead)) != 0)
        {
            _logger.Warn("DataProtection - key folder was open to other users, restricting it");
            folder.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        }

        foreach (var file in folder.GetFiles("*.xml"))
        {
            try
            {
                if (XDocument.Load(file.FullName).Root?.Name.LocalName != "key")
                    _logger.Warn($"DataProtection - {file.Name} is not a key");
            }
            catch (Exception exception)
            {
                _logger.Warn($"DataProtection - {file.Name} is unreadable: {exception.Message}");
            }
        }
    }
}
