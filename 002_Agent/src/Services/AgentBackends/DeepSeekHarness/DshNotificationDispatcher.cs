using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Routes the four known dsh notification types to typed events. Subscribers are not
/// owned here; the owning client/adapter subscribes and forwards into session bridges.
/// Malformed known notifications and unknown methods (logged once per method, rest
/// suppressed) are skipped without ever throwing into the read loop.
/// </summary>
public class DshNotificationDispatcher
{
    readonly ILogger _logger;
    readonly HashSet<string> _unknownMethods = new(StringComparer.Ordinal);
    readonly Lock _unknownMethodsLock = new();

    public DshNotificationDispatcher(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>session.event batches (params.event).</summary>
    public event Action<DshSessionEvent>? SessionEvent;

    /// <summary>session.status (params.status).</summary>
    public event Action<DshSessionStatus>? SessionStatus;

    /// <summary>subagent.started (params.child).</summary>
    public event Action<DshSubagentStarted>? SubagentStarted;

    /// <summary>subagent.finished (params.child).</summary>
    public event Action<DshSubagentFinished>? SubagentFinished;

    /// <summary>
    /// Dispatches one parsed stdout frame to the matching typed event. <paramref name="frame"/>
    /// must be a JSON object carrying a method (the client only calls this for frames
    /// with no numeric id).
    /// </summary>
    public void Dispatch(JsonElement frame, string rawLine)
    {
        try
        {
            var method = frame.TryGetProperty("method", out var methodEl) ? methodEl.GetString() : null;
            // Missing params becomes default (Undefined), which each FromParams rejects as not an
            // object.
            var parameters = frame.TryGetProperty("params", out var paramsEl) ? paramsEl : default;

            // A null method, such as a non-string method value, falls to default and is recorded
            // as unknown under an empty key.
            switch (method)
            {
                case "session.event":
                    {
                        var payload = DshSessionEvent.FromParams(parameters);
                        if (payload is null) { LogMalformed(method, rawLine); break; }
                        // Raw is set after parsing so subscribers can mirror the exact wire line.
                        payload.Raw = rawLine;
                        // Subscriber exceptions fall to the catch below and are logged, never
                        // reaching the stdout read loop.
                        SessionEvent?.Invoke(payload);
                        break;
                    }
                case "session.status":
                    {
                        var payload = DshSessionStatus.FromParams(parameters);
                        if (payload is null) { LogMalformed(method, rawLine); break; }
                        payload.Raw = rawLine;
                        SessionStatus?.Invoke(payload);
                        break;
                    }
                case "subagent.started":
                    {
                        var payload = DshSubagentStarted.FromParams(parameters);
                        if (payload is null) { LogMalformed(method, rawLine); break; }
                        payload.Raw = rawLine;
                        SubagentStarted?.Invoke(payload);
                        break;
                    }
                case "subagent.finished":
                    {
                        var payload = DshSubagentFinished.FromParams(parameters);
                        if (payload is null) { LogMalformed(method, rawLine); break; }
                        payload.Raw = rawLine;
                        SubagentFinished?.Invoke(payload);
                        break;
                    }
                default:
                    LogUnknownMethod(method);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Catches parse failures too, such as a non-string method making GetString throw.
            _logger.LogError(ex, "Failed to dispatch dsh notification: {Raw}", rawLine);
        }
    }

    void LogUnknownMethod(string? method)
    {
        lock (_unknownMethodsLock)
        {
            // The set only grows; each distinct method name is warned about once for the
            // dispatcher's lifetime.
            if (!_unknownMethods.Add(method ?? ""))
                return;
        }
        // Logged outside the lock to keep logging out of the critical section.
        _logger.LogWarning(
            "dsh runtime sent an unknown notification method (skipped, further occurrences suppressed): {Method}",
            method);
    }

    void LogMalformed(string? method, string rawLine)
    {
        // Malformed known notifications are logged every time, unlike unknown methods.
        _logger.LogWarning(
            "dsh notification {Method} had an unexpected shape (skipped): {Raw}", method, rawLine);
    }
}
