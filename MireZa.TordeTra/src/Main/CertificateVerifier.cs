using System.Security.Cryptography.X509Certificates;
using TordeTra.Shared;

namespace MireZa.TordeTra.Main;

/// <summary>
/// Compares a file's Authenticode signer with the signer of this service's own executable.
/// </summary>
public class CertificateVerifier
{
    private readonly Logger _logger;

    /// <summary>
    /// Why the last check failed, or "" after a match.
    /// </summary>
    public string LastVerificationDetail { get; private set; } = "";

    public CertificateVerifier(Logger logger)
    {
        _logger = logger;
    }

    public bool HaveSameCertificate(string exePath)
    {
        try
        {
            var own = X509Certificate.CreateFromSignedFile(Environment.ProcessPath!);
            var other = X509Certificate.CreateFromSignedFile(exePath);
            if (own.GetCertHashString() == other.GetCertHashString())
            {
                LastVerificationDetail = "";
                return true;
            }

            LastVerificationDetail = $"Signer differs: {other.Subject}";
        }
        catch (Exception e)
        {
            LastVerificationDetail = $"Signature not readable: {e.Message}";
        }

        _logger.Info("Certificate check failed - " + LastVerificationDetail);
        return false;
    }
}
