/*
 * Thrown by APIBase when a request starts before any device UUID has been set.
 */
namespace TordeTra.Shared.API.Models;

public class DeviceUUIDIsNullException : Exception
{
    public DeviceUUIDIsNullException(string message) : base(message)
    { }
}
