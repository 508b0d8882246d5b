namespace MiniAgent.Providers;

internal static class ProviderErrors
{
    /// <summary>
    /// Cap on how much of a response body or exception chain ends up in one line; longer text keeps
    /// its first 4000 characters plus a note of how many were cut.
    /// </summary>
    const int MaxBodyChars = 4000;

    /// <summary>
    /// Folds an HTTP failure into one diagnosable line: the status code plus the response
    /// body, which is the only place a vendor says which request field it rejected.
    /// </summary>
    public static string FormatHttpError(int status, string body)
    {
        // A null or whitespace-only body becomes "(no body)" instead of an empty tail after the
        // status.
        var trimmed = body?.Trim();
        return string.IsNullOrEmpty(trimmed)
            ? $"{status} (no body)"
            : $"{status}: {Truncate(trimmed, MaxBodyChars)}";
    }

    /// <summary>
    /// Folds an exception and every nested inner exception into one line, because the agent
    /// only ever carries the single message it gets handed.
    /// </summary>
    public static string FormatException(Exception ex)
    {
        var parts = new List<string>();
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            var part = cur.GetType().Name + ": " + cur.Message;
            // Identical type-and-message pairs, as when a wrapper repeats its inner message, are
            // listed once.
            if (!parts.Contains(part))
                parts.Add(part);
        }

        return Truncate(string.Join(" ---> ", parts), MaxBodyChars);
    }

    /// <summary>
    /// The cut is by UTF-16 char, so a surrogate pair at the boundary can be split. Example: 4010
    /// chars with max 4000 keeps 4000 and appends "[truncated 10 chars]".
    /// </summary>
    public static string Truncate(string text, int maxChars) =>
        text.Length <= maxChars
            ? text
            : $"{text[..maxChars]}... [truncated {text.Length - maxChars} chars]";
}
