/*
 * Turns enum commands into pipe message text. The name is the member's EnumMember value, or else
 * its member name, and any parameters follow after ';'. For example, a command named "status" with
 * "a" and "b" gives "status;a;b".
 */
using System.Reflection;
using System.Runtime.Serialization;

namespace TordeTra.Shared;

public static class MessageCommandExtensions
{
    public static string ToMessageString<T>(this T enumValue) where T : Enum
    {
        var member = typeof(T).GetMember(enumValue.ToString()).FirstOrDefault();
        return member?.GetCustomAttribute<EnumMemberAttribute>()?.Value
               ?? enumValue.ToString();
    }

    public static string BuildMessage<T>(this T command, params string[] parameters) where T : Enum
    {
        string baseMessage = command.ToMessageString();
        return parameters.Length == 0
            ? baseMessage
            : $"{baseMessage};{string.Join(";", parameters)}";
    }
}
