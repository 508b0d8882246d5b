namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Everything `dsh acp` needs at process start: the `bin/dsh` path is resolved to the
/// launch command and the per-run config path is appended as the trailing argument;
/// cwd and the provider/model/maxTokens triple are sent in the <c>initialize</c>
/// handshake parameters, not via argv.
/// </summary>
public class DshRuntimeStartup
{
    /// <summary>Path to the `bin/dsh` program.</summary>
    public string BinPath { get; set; } = null!;

    /// <summary>Path to the per-run dsh.toml (the trailing argument).</summary>
    public string ConfigPath { get; set; } = null!;

    /// <summary>Process working directory and initialize-handshake cwd.</summary>
    public string WorkingDirectory { get; set; } = null!;

    /// <summary>Initialize-handshake provider.</summary>
    public string Provider { get; set; } = null!;

    /// <summary>Initialize-handshake model.</summary>
    public string Model { get; set; } = null!;

    /// <summary>Max response tokens; 0 omits the key and lets dsh fall back to its default.</summary>
    public int MaxTokens { get; set; }

    /// <summary>
    /// dsh's session storage root. Not applied by the client itself; the owner feeds it
    /// into <see cref="Environment"/> when needed. Null leaves the inherited value.
    /// </summary>
    public string? SessionRoot { get; set; }

    /// <summary>Extra environment variables for the spawned process.</summary>
    public Dictionary<string, string> Environment { get; set; } = new();
}
