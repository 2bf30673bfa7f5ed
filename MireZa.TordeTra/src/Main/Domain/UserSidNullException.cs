namespace MireZa.TordeTra.Main.Domain;

/// <summary>
/// Declared in the Domain namespace despite its file location.
/// </summary>
public class UserSidNullException(string message) : Exception(message)
{
}
