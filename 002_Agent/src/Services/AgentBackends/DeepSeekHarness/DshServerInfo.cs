namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// The <c>result.serverInfo</c> block of the dsh <c>initialize</c> reply.
/// Captured by <see cref="DshJsonRpcClient"/> at handshake and surfaced via its
/// <c>ServerInfo</c> property.
/// </summary>
public class DshServerInfo
{
    /// <summary>serverInfo.name.</summary>
    public string? Name { get; set; }

    /// <summary>serverInfo.version (installed dsh version).</summary>
    public string? Version { get; set; }
}
