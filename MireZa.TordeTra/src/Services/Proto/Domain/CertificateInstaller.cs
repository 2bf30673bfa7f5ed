/*
 * Writes certificate text to a file, then adds that certificate to the local machine's trusted
 * root store or removes it again. Install writes the content to _certPath first and then loads the
 * certificate back from that same file. Uninstall also reads the file to decide which store entry
 * to remove, so the file must still exist at that point. Both methods log exceptions instead of
 * throwing, so callers get no signal when the store was left unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using TordeTra.Shared;

namespace MireZa.TordeTra.Services.Proto.Domain
{
    public class CertificateInstaller
    {
        private readonly Logger _logger;
        /// <summary>
        /// Written by Install, then read back by both Install and Uninstall to build the
        /// certificate that is added or removed.
        /// </summary>
        private readonly string _certPath;

        public CertificateInstaller(Logger logger, string certPath)
        {
            _logger = logger;
            _certPath = certPath;
        }
        public void Install(string content)
        {
            try
            {
                CreateCert(content);
                using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    X509Certificate2 cert = new X509Certificate2(_certPath);
                    store.Add(cert);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public void Uninstall()
        {
            try
            {
                _logger.Debug($"Uninstall Certificate");
                using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    X509Certificate2 cert = new X509Certificate2(_certPath);
                    store.Remove(cert);
                }
            }
            catch (Exception ex)
            {
                _logger.Info($"Cert uninstall - " + ex.Message);
            }
        }

        private void CreateCert(string content)
        {
            // File.CreateText replaces any existing file, and WriteLine adds a newline after the
            // content.
            using (StreamWriter outputFile = File.CreateText(_certPath))
            {
                outputFile.WriteLine(content);
            }
        }
    }
}
