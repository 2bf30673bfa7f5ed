using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TordeTra.Shared;
using MitaZo.TordeTra.Update.Domain.Models;

namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// Verifies Authenticode code signing signatures on PE files
/// </summary>
public class SignatureVerifier
{
    private readonly Logger _logger;

    public SignatureVerifier(Logger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Verify code signing signature on a signed file (Phase 2: Code Signing)
    /// </summary>
    /// <param name="filePath">Path to the signed file (exe/msi)</param>
    /// <param name="expectedThumbprint">Expected code signing certificate thumbprint</param>
    /// <exception cref="FileNotFoundException">Thrown when file does not exist</exception>
    /// <exception cref="CodeSigningVerificationException">Thrown when verification fails</exception>
    public void VerifyCodeSigning(string filePath, string expectedThumbprint)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Signed file not found", filePath);

        if (string.IsNullOrEmpty(expectedThumbprint))
            throw new ArgumentException("Expected thumbprint cannot be null or empty", nameof(expectedThumbprint));

        try
        {
            _logger.Debug($"Verifying code signing for: {Path.GetFileName(filePath)}");

            X509Certificate? cert = X509Certificate.CreateFromSignedFile(filePath);
            if (cert == null)
            {
                _logger.Warn("No certificate found on signed file");
                throw new CodeSigningVerificationException("File is not signed or certificate could not be extracted");
            }

            using X509Certificate2 cert2 = new(cert);

            // Verify thumbprint matches expected
            string actualThumbprint = cert2.Thumbprint;
            bool thumbprintValid = string.Equals(actualThumbprint, expectedThumbprint, StringComparison.OrdinalIgnoreCase);

            if (!thumbprintValid)
            {
                _logger.Warn($"Code signing verification FAILED");
                _logger.Debug($"Expected thumbprint: {expectedThumbprint}");
                _logger.Debug($"Actual thumbprint: {actualThumbprint}");
                throw new CodeSigningVerificationException($"Code signing verification failed. Expected thumbprint: {expectedThumbprint}, Got: {actualThumbprint}");
            }

            _logger.Debug($"Code signing verified. Subject: {cert2.Subject}");
        }
        catch (CodeSigningVerificationException)
        {
            throw;
        }
        catch (CryptographicException ex)
        {
            _logger.Warn($"Cryptographic error during signature verification: {ex.Message}");
            throw new CodeSigningVerificationException("Failed to verify code signature - file may not be signed", ex);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Code signing verification error: {ex.Message}");
            throw new CodeSigningVerificationException("Code signing verification error: " + ex.Message, ex);
        }
    }
}
