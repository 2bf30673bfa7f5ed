/*
 * Kinds of error an update check can report, where None means no error.
 */
namespace TordeTra.Shared.Models;

public enum UpdateCheckErrorType
{
    None,
    TokenExpired,
    NetworkError,
    ManifestVerificationFailed,
    DownloadFailed,
    InsufficientDiskSpace,
    ChecksumVerificationFailed,
    SignatureVerificationFailed,
    UnknownError,
    NotFound,
    ClientNotLoggedIn,
    ClientNotConnected,
    UpdatesDisabled,
    FileModified,
    ConnectionRequired,
    ServerError
}
