namespace MiniAgent.Sessions;

/// <summary>
/// Header entry of a session file. A session file is JSONL: line one is the
/// header (<c>{"type":"session","version":3,...}</c>) and every following line
/// is an entry.
/// </summary>
public class SessionHeader
{
    /// <summary>
    /// Session format version written by this implementation.
    /// </summary>
    public const int CurrentVersion = 3;

    /// <summary>Always <c>"session"</c>.</summary>
    public string Type => "session";

    /// <summary>
    /// Defaults to CurrentVersion, so headers built in code, as SessionFork does, are stamped
    /// without setting Version.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;

    /// <summary>Session GUID.</summary>
    public string? Id { get; set; }

    /// <summary>UTC timestamp.</summary>
    public string? Timestamp { get; set; }

    /// <summary>Working directory the session was created in.</summary>
    public string? Cwd { get; set; }
}
