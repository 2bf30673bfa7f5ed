using System.Runtime.InteropServices;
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
    // WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy, which also checks the file's hash.
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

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
        // Checked outside the try so a missing file surfaces as FileNotFoundException, not as a
        // signing failure.
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Signed file not found", filePath);

        // Also outside the try, so a bad argument is not reported as a verification failure.
        if (string.IsNullOrEmpty(expectedThumbprint))
            throw new ArgumentException("Expected thumbprint cannot be null or empty", nameof(expectedThumbprint));

        try
        {
            _logger.Debug($"Verifying code signing for: {Path.GetFileName(filePath)}");

            // This only extracts the signer certificate from the embedded signature; it checks
            // neither the chain nor the file hash.
            X509Certificate? cert = X509Certificate.CreateFromSignedFile(filePath);
            if (cert == null)
            {
                _logger.Warn("No certificate found on signed file");
                throw new CodeSigningVerificationException("File is not signed or certificate could not be extracted");
            }

            using X509Certificate2 cert2 = new(cert);

            // Verify thumbprint matches expected
            string actualThumbprint = cert2.Thumbprint;
            // Case-insensitive because thumbprints are hex text and may arrive in either case.
            bool thumbprintValid = string.Equals(actualThumbprint, expectedThumbprint, StringComparison.OrdinalIgnoreCase);

            if (!thumbprintValid)
            {
                _logger.Warn($"Code signing verification FAILED");
                _logger.Debug($"Expected thumbprint: {expectedThumbprint}");
                _logger.Debug($"Actual thumbprint: {actualThumbprint}");
                throw new CodeSigningVerificationException($"Code signing verification failed. Expected thumbprint: {expectedThumbprint}, Got: {actualThumbprint}");
            }

            // The signature must cover the file as it is now; the certificate alone does not show
            // that the content was left unchanged after signing.
            int trustResult = VerifyTrust(filePath);
            // Any nonzero result, such as an untrusted root or a file altered after signing, is a
            // failure.
            if (trustResult != 0)
            {
                _logger.Warn($"Authenticode signature is not valid (0x{trustResult:X8})");
                throw new CodeSigningVerificationException($"Authenticode signature is not valid (0x{trustResult:X8})");
            }

            _logger.Debug($"Code signing verified. Subject: {cert2.Subject}");
        }
        catch (CodeSigningVerificationException)
        {
            // Rethrown unchanged so the specific messages above are not wrapped again by the
            // general catch below.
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

    /// <summary>
    /// WinVerifyTrust on the file with the Authenticode policy, without UI or revocation checks;
    /// 0 means the signature is valid for the file's current content.
    /// </summary>
    private static int VerifyTrust(string filePath)
    {
        // cbStruct must equal the managed struct's marshalled size, which the API uses to
        // recognise the layout.
        var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = filePath };
        // The file info is passed by pointer inside WinTrustData, so it is copied into unmanaged
        // memory that stays valid for the whole call.
        IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
        try
        {
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2, // WTD_UI_NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = fileInfoPtr
            };
            // dwStateAction is left at 0, so no state handle is opened and no closing call is
            // needed afterwards.
            return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
        }
        finally
        {
            // DestroyStructure releases the unmanaged copy of the path string made by
            // StructureToPtr; it must run before the block itself is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// With a zero window handle and no UI, no dialog is shown; the Guid is marshalled as a pointer
    /// to the action ID.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

    /// <summary>
    /// Field order and types must match the native WINTRUST_FILE_INFO layout; the Unicode charset
    /// marshals the path as a wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Must match the native WINTRUST_DATA layout field for field; cbStruct tells the API which
    /// trailing fields it may read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
