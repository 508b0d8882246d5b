namespace Agent.Models;

/// <summary>
/// mcp.yml: <c>version</c> and the servers keyed by name. Servers is never null, even for a file
/// that omits it.
/// </summary>
public class McpConfig
{
    public string Version { get; set; } = "1.0";
    public Dictionary<string, McpServerConfig> Servers { get; set; } = new();
}

/// <summary>
/// A stdio server runs Command with Args and Env; an http or sse server is reached at Url with
/// Headers. "$NAME" values are taken from the environment when synced.
/// </summary>
public class McpServerConfig
{
    public bool Enabled { get; set; } = true;
    public string Type { get; set; } = "stdio";
    public string? Command { get; set; }
    public string[]? Args { get; set; }
    public Dictionary<string, string>? Env { get; set; }
    public string? Url { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
}

/// <summary>
/// A server the claude CLI lists; Source is "app" when mcp.yml defines it, else "external".
/// </summary>
public class McpServerInfo
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string Source { get; set; } = string.Empty;
    public McpServerConfig? Config { get; set; }
}
