using System.Text.Json;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Parsed <c>event/subagent/started</c> envelope, emitted by DeepSeek Harness when a
/// child session is created. Carries the parent and child session ids.
/// </summary>
public class DshSubagentStarted
{
    public string? ParentSessionId { get; set; }
    public string? ChildSessionId { get; set; }
    public string? Raw { get; set; }

    public static DshSubagentStarted? FromParams(JsonElement parameters)
    {
        // Returns null when the payload is not a JSON object. Raw is left for the caller to set.
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return new DshSubagentStarted
        {
            ParentSessionId = parameters.TryGetProperty("parentSessionId", out var psi) ? psi.GetString() : null,
            ChildSessionId = parameters.TryGetProperty("childSessionId", out var csi) ? csi.GetString() : null,
        };
    }
}
