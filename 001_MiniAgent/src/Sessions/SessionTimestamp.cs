using System.Globalization;

namespace MiniAgent.Sessions;

/// <summary>Timestamps written into session entries, pi-shaped ISO-8601 UTC.</summary>
public static class SessionTimestamp
{
    /// <summary>Pi stores these as <c>new Date().toISOString()</c>: 24 UTC characters.</summary>
    public static string Now() =>
        DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
