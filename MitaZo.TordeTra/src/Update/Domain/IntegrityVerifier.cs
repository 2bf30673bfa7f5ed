using System.Security.Cryptography;
using TordeTra.Shared;
using MitaZo.TordeTra.Update.Domain.Models;

namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// Compares the SHA-256 of a downloaded file with the manifest's checksum (hex, any case).
/// </summary>
public class IntegrityVerifier
{
    private readonly Logger _logger;

    public IntegrityVerifier(Logger logger)
    {
        _logger = logger;
    }

    /// <exception cref="UpdateChecksumMismatchException">The file's hash differs</exception>
    /// <exception cref="UpdateVerificationException">The file cannot be read</exception>
    public async Task VerifyChecksumAsync(string filePath, string expectedChecksum)
    {
        string actual;
        try
        {
            await using var stream = File.OpenRead(filePath);
            actual = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        }
        catch (Exception ex)
        {
            throw new UpdateVerificationException("Could not read " + Path.GetFileName(filePath), ex);
        }

        if (!actual.Equals(expectedChecksum, StringComparison.OrdinalIgnoreCase))
            throw new UpdateChecksumMismatchException(
                $"{Path.GetFileName(filePath)}: expected {expectedChecksum}, got {actual}");

        _logger.Debug("Checksum verified: " + Path.GetFileName(filePath));
    }
}
