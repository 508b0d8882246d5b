using System.Text.Json;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Parsed `session/status` notification carrying a session id and its status.
/// </summary>
public class DshSessionStatus
{
    public string? SessionId { get; set; }
    public string? Status { get; set; }
    public string? Raw { get; set; }

    /// <summary>
    /// Parses a <c>session/status</c> notification payload. Returns <c>null</c>
    /// when the envelope is not an object.
    /// </summary>
    public static DshSessionStatus? FromParams(JsonElement parameters)
    {
        // Raw is never set here; callers fill it in.
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return new DshSessionStatus
        {
            SessionId = parameters.TryGetProperty("sessionId", out var sId) ? sId.GetString() : null,
            Status = parameters.TryGetProperty("status", out var s) ? s.GetString() : null,
        };
    }
}
