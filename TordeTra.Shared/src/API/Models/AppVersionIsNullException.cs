/*
 * Thrown by APIBase when no app version can be found before a request.
 */
namespace TordeTra.Shared.API.Models;

public class AppVersionIsNullException : Exception
{
    public AppVersionIsNullException(string message) : base(message)
    { }
}
