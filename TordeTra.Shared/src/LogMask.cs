using System.Text.RegularExpressions;

namespace TordeTra.Shared;

public static class LogMask
{
    private static readonly Regex EmailPattern = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);

    /// <summary>
    /// Keeps the first three characters and stars the rest, so "secret" becomes "sec***". Inputs of
    /// three characters or fewer are fully starred, and null becomes "".
    /// </summary>
    public static string Value(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (value.Length <= 3)
            return new string('*', value.Length);
        return value.Substring(0, 3) + new string('*', value.Length - 3);
    }

    public static string Emails(string text)
    {
        // Only the address text is masked; the rest of the line is unchanged.
        return EmailPattern.Replace(text, match => Value(match.Value));
    }
}
