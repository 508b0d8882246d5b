namespace MiniAgent.Sessions;

using System;
using System.IO;

using MiniAgent.Types;

public static class SessionLocator
{
    /// <summary>
    /// Resolves a session id (or full path) within <paramref name="directory"/>.
    /// Returns the file path, or <c>null</c> when nothing matches.
    /// </summary>
    public static string? ResolveById(string directory, string sessionId)
    {
        // Also stops an empty id from producing the pattern "*_.jsonl".
        if (string.IsNullOrEmpty(sessionId))
        {
            return null;
        }

        // Direct file path support: an existing file is its own answer.
        if (File.Exists(sessionId))
        {
            return sessionId;
        }

        try
        {
            // Matches names ending in "_<id>.jsonl", as SessionFork writes them. With several
            // matches the first is returned, and GetFiles does not define the order.
            var matches = Directory.GetFiles(directory, "*_" + sessionId + ".jsonl", SearchOption.TopDirectoryOnly);
            return matches.Length > 0 ? matches[0] : null;
        }
        catch (Exception)
        {
            // A missing or unreadable directory, or an id that makes an invalid pattern, all
            // resolve to null.
            return null;
        }
    }
}
