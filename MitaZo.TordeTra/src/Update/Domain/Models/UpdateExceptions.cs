using System;

namespace MitaZo.TordeTra.Update.Domain.Models;

/// <summary>
/// Exception thrown when update manifest signature verification fails
/// </summary>
public class ManifestSignatureVerificationException : Exception
{
    public ManifestSignatureVerificationException(string message) : base(message) { }
    public ManifestSignatureVerificationException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Exception thrown when manifest has not been cryptographically verified
/// </summary>
public class ManifestNotVerifiedException : Exception
{
    public ManifestNotVerifiedException(string message) : base(message) { }
}

/// <summary>
/// Exception thrown when update download fails
/// </summary>
public class UpdateDownloadException : Exception
{
    public UpdateDownloadException(string message) : base(message) { }
    public UpdateDownloadException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Exception thrown when update file checksum verification fails
/// </summary>
public class UpdateChecksumMismatchException : Exception
{
    /// <summary>
    /// Has no inner-exception constructor; it stands for a computed mismatch, not a failure while
    /// checking.
    /// </summary>
    public UpdateChecksumMismatchException(string message) : base(message) { }
}

/// <summary>
/// Exception thrown when update verification (checksum) fails
/// </summary>
public class UpdateVerificationException : Exception
{
    /// <summary>
    /// Only the wrapping constructor exists, so this always carries an inner exception with the
    /// cause.
    /// </summary>
    public UpdateVerificationException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Exception thrown when update installation fails
/// </summary>
public class InstallationException : Exception
{
    public InstallationException(string message) : base(message) { }
    public InstallationException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Exception thrown when installation is cancelled by user
/// </summary>
public class InstallationCancelledException : Exception
{
    public InstallationCancelledException(string message) : base(message) { }
}

/// <summary>
/// Exception thrown when insufficient disk space is available
/// </summary>
public class InsufficientDiskSpaceException : Exception
{
    /// <summary>
    /// Raw byte counts are kept so handlers need not parse the rounded figures in the message.
    /// </summary>
    public long RequiredBytes { get; }
    public long AvailableBytes { get; }

    /// <summary>
    /// Integer division truncates to whole MiB: 1,572,864 bytes shows as 1 MB, and anything below
    /// 1,048,576 bytes shows as 0 MB.
    /// </summary>
    public InsufficientDiskSpaceException(long requiredBytes, long availableBytes)
        : base($"Insufficient disk space. Required: {requiredBytes / 1024 / 1024} MB, Available: {availableBytes / 1024 / 1024} MB")
    {
        RequiredBytes = requiredBytes;
        AvailableBytes = availableBytes;
    }
}

/// <summary>
/// Exception thrown when code signing verification fails on an update binary (Phase 2: Code Signing)
/// Indicates that a file has an invalid or mismatched code signing certificate
/// </summary>
public class CodeSigningVerificationException : Exception
{
    public CodeSigningVerificationException(string message) : base(message) { }
    public CodeSigningVerificationException(string message, Exception innerException) : base(message, innerException) { }
}
