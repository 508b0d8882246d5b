using System.Text.Json;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// A single stream event inside a <c>session.event</c> notification. The envelope is
/// <c>params = { sessionId, event: { seq, time, type, data, ignorable } }</c>.
/// </summary>
public class DshSessionEvent
{
    /// <summary>params.sessionId — the per-event session identity the adapter routes on.</summary>
    public string? SessionId { get; set; }

    /// <summary>event.type — e.g. session.ready, message.part.delta, tool.invocation, session.terminal.
    /// null when absent; unknown-but-present types arrive verbatim for pass-through.</summary>
    public string? Type { get; set; }

    /// <summary>event.seq — per-session sequence number.</summary>
    public long Seq { get; set; }

    /// <summary>event.time — unix milliseconds from the runtime clock.</summary>
    public long Time { get; set; }

    /// <summary>event.data — variable per-type payload, left unparsed.</summary>
    public JsonElement Data { get; set; }

    /// <summary>event.ignorable — true when dsh may not deliver this event; consumers degrade gracefully.</summary>
    public bool Ignorable { get; set; }

    /// <summary>The raw stdout line (for protocol-log mirroring and unknown-type pass-through).</summary>
    public string? Raw { get; set; }

    /// <summary>
    /// Parses a <c>session.event</c> notification's <c>params</c> object. Returns null
    /// when params or its event member is missing or not an object.
    /// </summary>
    public static DshSessionEvent? FromParams(JsonElement parameters)
    {
        // Also rejects the default element used when params is absent.
        if (parameters.ValueKind != JsonValueKind.Object)
            return null;

        // GetString throws if sessionId is present but not a string or null; the dispatcher
        // catches and logs that.
        var sessionId = parameters.TryGetProperty("sessionId", out var idEl) ? idEl.GetString() : null;
        if (!parameters.TryGetProperty("event", out var eventEl) || eventEl.ValueKind != JsonValueKind.Object)
            return null;

        var type = eventEl.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
        // A missing or non-numeric seq or time becomes 0; a non-integer number throws and is
        // caught by the dispatcher.
        var seq = eventEl.TryGetProperty("seq", out var seqEl) && seqEl.ValueKind == JsonValueKind.Number
            ? seqEl.GetInt64()
            : 0;
        var time = eventEl.TryGetProperty("time", out var timeEl) && timeEl.ValueKind == JsonValueKind.Number
            ? timeEl.GetInt64()
            : 0;
        // Only a literal true counts; a missing value or any other value is false.
        var ignorable = eventEl.TryGetProperty("ignorable", out var ignEl) && ignEl.ValueKind == JsonValueKind.True;
        // Clone is required because the source document is disposed once dispatch returns; a
        // non-object data is left as default (Undefined).
        var data = eventEl.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object
            ? dataEl.Clone()
            : default;

        return new DshSessionEvent
        {
            SessionId = sessionId,
            Type = type,
            Seq = seq,
            Time = time,
            Data = data,
            Ignorable = ignorable
        };
    }
}
