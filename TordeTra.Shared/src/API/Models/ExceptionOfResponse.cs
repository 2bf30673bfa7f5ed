/*
 * Exception types for distinct API and network outcomes. Most carry only a message.
 * NetworkException can also wrap the underlying transport error, and SlotsRequiredException
 * carries the connected slots.
 */
namespace TordeTra.Shared.API.Models;

public class ResponseContentNullException : Exception {

    public ResponseContentNullException(string message) : base(message)
    { }
}
/// <summary>
/// APIBase throws this after every retry of a request got no HTTP response.
/// </summary>
public class NetworkException : Exception
{
    public NetworkException(string message, Exception? innerException = null) : base(message, innerException)
    { }
}
public class AccessTokenNotFoundException : Exception
{
    public AccessTokenNotFoundException(string message) : base(message)
    { }
}
public class ContentConvertNullException : Exception
{
    public ContentConvertNullException(string message) : base(message)
    { }
}
/// <summary>
/// Thrown when a token-issuing call or a manifest fetch returns the unauthorized error code.
/// </summary>
public class RefreshTokenExpiredException : Exception
{
    public RefreshTokenExpiredException(string message) : base(message)
    { }
}
public class DevicePostureCheckFailedException : Exception
{
    public DevicePostureCheckFailedException(string message) : base(message)
    { }
}
/// <summary>
/// Thrown for conflict at any status, or for no_slot_available with status 409, carrying the error
/// description.
/// </summary>
public class NoSlotAvailableException : Exception
{
    public NoSlotAvailableException(string message) : base(message)
    { }
}
public class BadRequestException : Exception
{
    public BadRequestException(string message) : base(message)
    { }
}
public class MfaRequiredException : Exception
{
    public MfaRequiredException(string message) : base(message)
    { }
}
public class MfaCodeForbiddenException : Exception
{
    public MfaCodeForbiddenException(string message) : base(message)
    { }
}
/// <summary>
/// Its message is always SlotsRequired, and the slot list is kept as passed.
/// </summary>
public class SlotsRequiredException : Exception
{
    public List<ConnectedSlot> ConnectedSlots { get; }
    public SlotsRequiredException(List<ConnectedSlot> connectedSlots) : base("SlotsRequired")
    {
        ConnectedSlots = connectedSlots;
    }
}
/// <summary>
/// Thrown before a request when the stored token has expired, and for unauthorized errors on
/// ordinary calls.
/// </summary>
public class AccessTokenExpiredException : Exception
{
    public AccessTokenExpiredException(string message) : base(message)
    { }
}
public class ApiException : Exception
{
    public ApiException(string message) : base(message)
    { }
}
/// <summary>
/// Thrown for a 404 on calls that aren't token issuing.
/// </summary>
public class ResourceNotFoundException : Exception
{
    public ResourceNotFoundException(string message) : base(message)
    { }
}
