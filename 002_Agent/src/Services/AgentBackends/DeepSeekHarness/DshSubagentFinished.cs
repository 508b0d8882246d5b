/*
 * Turns the parameters of a subagent-finished notification into a typed object. FromParams reads
 * each known property by name, leaves absent ones null, and returns null when the parameters are
 * not a JSON object; Raw is left unset.
 */
using System.Text.Json;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Parsed <c>event/subagent/finished</c> envelope, emitted by DeepSeek Harness when
/// a child session finishes. LastAssistantMessage is kept only when it is an
/// array or an object.
/// </summary>
public class DshSubagentFinished
{
    public string? Provider { get; set; }
    public string? AgentId { get; set; }
    public string? ParentSessionId { get; set; }
    public string? ChildSessionId { get; set; }
    public string? Status { get; set; }
    public string? StopReason { get; set; }
    public JsonElement LastAssistantMessage { get; set; }
    public string? Raw { get; set; }

    public static DshSubagentFinished? FromParams(JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // A default JsonElement has ValueKind Undefined, which is what remains when the message is
        // absent, a string, a number or null.
        JsonElement lastMsg = default;
        if (parameters.TryGetProperty("lastAssistantMessage", out var lm))
        {
            if (lm.ValueKind == JsonValueKind.Array || lm.ValueKind == JsonValueKind.Object)
            {
                // Clone copies the element out of the parameters' JsonDocument, so it stays
                // readable after that document is disposed.
                lastMsg = lm.Clone();
            }
        }
        // GetString throws if any of these properties holds a number, object or other non-string,
        // non-null value.
        return new DshSubagentFinished
        {
            Provider = parameters.TryGetProperty("provider", out var prov) ? prov.GetString() : null,
            AgentId = parameters.TryGetProperty("agentId", out var aid) ? aid.GetString() : null,
            ParentSessionId = parameters.TryGetProperty("parentSessionId", out var psi) ? psi.GetString() : null,
            ChildSessionId = parameters.TryGetProperty("childSessionId", out var csi) ? csi.GetString() : null,
            Status = parameters.TryGetProperty("status", out var st) ? st.GetString() : null,
            StopReason = parameters.TryGetProperty("stopReason", out var sr) ? sr.GetString() : null,
            LastAssistantMessage = lastMsg,
        };
    }
}
