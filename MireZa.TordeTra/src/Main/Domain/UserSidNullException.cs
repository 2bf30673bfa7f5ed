/*
 * Declares an exception type that only passes its message to Exception.
 */
namespace MireZa.TordeTra.Main.Domain;

public class UserSidNullException(string message) : Exception(message)
{
}
