/*
 * Three disk encryption states: unprotected, protected and unknown.
 */
namespace MireZa.TordeTra.Services.Client.Domain;

public enum DiscEncryptionStatus
{
    Unprotected = 0,
    Protected = 1,
    Unknown = 2
}
