/*
 * Turns the agent's event stream into mapped messages for a sink: output messages holding streamed
 * text and thinking, tool-use and tool-result records, and error records. Each output message is
 * saved as an empty carrier when it starts, filled from two StringBuilders as deltas arrive, and
 * sent to sink.Update when closed, unless it is still empty. A reply's token usage goes to its
 * text carrier; when the reply has only tool calls, it goes to the tool-use record of its last
 * started call, or at settle time to the latest tool use. BeginTurn resets this state and the
 * timing clock before each turn.
 */
using System.Text;
using MiniAgent.Events;
using MiniAgent.Types;

namespace MiniAgent.Core;

internal sealed class MiniAgentEventMapper
{
    private const string NoErrorMessage = "MiniAgent turn failed with no error message";

    private readonly IMiniAgentMapperSink sink;

    private readonly Func<string>? sessionFileProvider;

    /// <summary>
    /// Text deltas of the current carrier; EnsureOutput clears this and the thinking buffer
    /// whenever it creates a new carrier.
    /// </summary>
    private readonly StringBuilder text = new();

    private readonly StringBuilder thinking = new();

    /// <summary>
    /// Output message being filled; null between messages.
    /// </summary>
    private MiniAgentMappedMessage? current;

    /// <summary>
    /// Latest tool-use record since the last message start or end, used as the fallback for pending
    /// usage at settle time.
    /// </summary>
    private MiniAgentMappedMessage? lastToolUse;

    /// <summary>
    /// Usage of a reply whose tool calls had no text carrier; it waits for the tool-use record of
    /// the reply's last call.
    /// </summary>
    private Usage? pendingUsage;

    /// <summary>
    /// Counts down on each tool execution start; the pending usage attaches when it reaches zero.
    /// </summary>
    private int pendingToolCalls;

    /// <summary>
    /// Start of the current timing segment. It is reset each time usage is attached, so a carrier's
    /// processing time covers only its own segment.
    /// </summary>
    private DateTime segmentStartTime;

    /// <summary>
    /// Makes CompleteTurn act only once per turn.
    /// </summary>
    private bool settled;

    /// <summary>
    /// Last session file passed to RaiseSessionId, so the same file is not raised twice.
    /// </summary>
    private string? raisedSessionFile;

    public MiniAgentEventMapper(
        IMiniAgentMapperSink sink,
        Func<string>? sessionFileProvider = null)
    {
        this.sink = sink;

        this.sessionFileProvider = sessionFileProvider;
    }

    public void BeginTurn()
    {
        current = null;

        lastToolUse = null;

        pendingUsage = null;

        pendingToolCalls = 0;

        segmentStartTime = DateTime.UtcNow;

        settled = false;
    }

    /// <summary>
    /// Event types not listed here are ignored.
    /// </summary>
    public void Handle(MiniAgentEvent evt)
    {
        switch (evt)
        {
            case AgentStartEvent:
                RaiseSessionIfChanged();
                break;

            case MessageStartEvent start:
                HandleMessageStart(start);
                break;

            case MessageUpdateEvent update:
                HandleUpdate(update);
                break;

            case MessageEndEvent end:
                HandleMessageEnd(end);
                break;

            case ToolExecutionStartEvent toolStart:
                HandleToolExecutionStart(toolStart);
                break;

            case ToolExecutionEndEvent toolEnd:
                HandleToolExecutionEnd(toolEnd);
                break;

            case AgentEndEvent agentEnd:
                HandleAgentEnd(agentEnd);
                break;

            case AgentSettledEvent:
                CompleteTurn();
                break;

            case ErrorEvent error:
                EmitError(error.Message, error);
                break;

            case CompactionStartEvent:
                break;
        }
    }

    private void HandleMessageStart(MessageStartEvent evt)
    {
        // Flushes the previous carrier before the new message gets its own.
        CloseCarrier();

        lastToolUse = null;

        EnsureOutput(evt);
    }

    private void HandleUpdate(MessageUpdateEvent update)
    {
        switch (update.Event)
        {
            case TextDeltaEvent text:
                AppendDelta(update, text.Delta, false);
                break;

            case ThinkingDeltaEvent thinking:
                AppendDelta(update, thinking.Delta, true);
                break;

            case TextEndEvent text:
                AdoptSnapshot(update, text.Content, false);
                break;

            case ThinkingEndEvent thinking:
                AdoptSnapshot(update, thinking.Content, true);
                break;

            case ToolCallStartEvent:
            case ToolCallDeltaEvent:
                break;
        }
    }

    /// <summary>
    /// On an error reply, the partial output is flushed and its usage dropped; the error text
    /// itself is emitted from AgentEndEvent.
    /// </summary>
    private void HandleMessageEnd(MessageEndEvent evt)
    {
        MaterializeAccumulated(current);

        var message = evt.Message;

        if (message.StopReason == StopReason.Error)
        {
            CloseCarrier();

            DiscardPendingUsage();

            lastToolUse = null;

            return;
        }

        var toolUses = message.Content
            .OfType<ToolCallContent>()
            .Count();

        // A reply with no tool calls always gets a carrier, even with no text, so its usage still
        // reaches sink.UpdateTokens.
        if (toolUses == 0)
        {
            EnsureOutput(evt);

            AttachUsage(
                message.Usage,
                current);

            CloseCarrier();
        }
        else if (HasText(current))
        {
            AttachUsage(
                message.Usage,
                current);

            CloseCarrier();
        }
        else
        {
            // Example: three tool calls and no text set the counter to 3, and the third
            // ToolExecutionStartEvent receives this usage.
            pendingUsage = message.Usage;

            pendingToolCalls = toolUses;

            CloseCarrier();
        }

        lastToolUse = null;
    }

    private void HandleToolExecutionStart(
        ToolExecutionStartEvent evt)
    {
        CloseCarrier();

        var toolUse = new MiniAgentMappedMessage
        {
            Type = MiniAgentMappedMessageType.ToolUse,

            ToolName = evt.ToolName ?? string.Empty,

            ToolUseId = evt.ToolCallId ?? string.Empty,

            ToolInput = evt.Args
        };

        sink.Save(
            toolUse,
            evt);

        lastToolUse = toolUse;

        // Prefix decrement: while usage is pending, each start lowers the counter, and the usage
        // attaches to the call that brings it to zero or below.
        if (pendingUsage != null
            && --pendingToolCalls <= 0)
        {
            var usage = pendingUsage;

            pendingUsage = null;

            AttachUsage(usage, toolUse);
        }
    }

    private void HandleToolExecutionEnd(
        ToolExecutionEndEvent evt)
    {
        // Result blocks are joined with newlines; a null result gives empty text.
        var toolResult = new MiniAgentMappedMessage
        {
            Type = MiniAgentMappedMessageType.ToolResult,

            Text = string.Join(
                "\n",
                (evt.Result ?? Array.Empty<TextContent>())
                    .Select(r => r.Text ?? string.Empty)),

            IsError = evt.IsError,

            ToolUseId = evt.ToolCallId ?? string.Empty,

            ToolName = evt.ToolName ?? string.Empty
        };

        sink.Save(
            toolResult,
            evt);
    }

    private void HandleAgentEnd(
        AgentEndEvent evt)
    {
        // Only the last assistant message of the run decides whether an error is reported.
        for (var i = evt.Messages.Count - 1;
             i >= 0;
             i--)
        {
            if (evt.Messages[i] is not AssistantMessage assistant)
            {
                continue;
            }

            if (assistant.StopReason == StopReason.Error)
            {
                EmitError(
                    assistant.ErrorMessage,
                    evt);
            }

            break;
        }
    }

    private void CompleteTurn()
    {
        if (settled)
        {
            return;
        }

        settled = true;

        CloseCarrier();

        // Usage still pending because fewer tools started than were requested goes to the latest
        // tool-use record; if there is none, AttachUsage drops it.
        if (pendingUsage != null)
        {
            var usage = pendingUsage;

            pendingUsage = null;

            AttachUsage(
                usage,
                lastToolUse);
        }

        sink.TurnSettled();
    }

    private void EnsureOutput(
        MiniAgentEvent source)
    {
        if (current != null)
        {
            return;
        }

        text.Clear();

        thinking.Clear();

        current = new MiniAgentMappedMessage
        {
            Type = MiniAgentMappedMessageType.Output
        };

        sink.Save(
            current,
            source);
    }

    private void AppendDelta(
        MiniAgentEvent source,
        string? delta,
        bool isThinking)
    {
        if (string.IsNullOrEmpty(delta))
        {
            return;
        }

        EnsureOutput(source);

        if (isThinking)
        {
            thinking.Append(delta);
        }
        else
        {
            text.Append(delta);
        }
    }

    private void AdoptSnapshot(
        MiniAgentEvent source,
        string? snapshot,
        bool isThinking)
    {
        if (string.IsNullOrEmpty(snapshot))
        {
            return;
        }

        EnsureOutput(source);

        if (isThinking)
        {
            // An end snapshot is used only when no deltas of that kind reached the current
            // carrier, so streamed text is not doubled.
            if (thinking.Length == 0)
            {
                thinking.Append(snapshot);
            }
        }
        else if (text.Length == 0)
        {
            text.Append(snapshot);
        }
    }

    private void CloseCarrier()
    {
        MaterializeAccumulated(current);

        var carrier = current;

        current = null;

        // Carriers with no text or thinking get no sink.Update and stay as first saved.
        if (carrier == null || !HasText(carrier))
        {
            return;
        }

        // Processing time is set only once, measured from the segment start; AttachUsage may have
        // set it already.
        if (carrier.ProcessingTimeMs == 0
            && segmentStartTime != default)
        {
            carrier.ProcessingTimeMs =
                (int)(DateTime.UtcNow - segmentStartTime)
                    .TotalMilliseconds;
        }

        sink.Update(carrier);
    }

    private void AttachUsage(
        Usage? usage,
        MiniAgentMappedMessage? carrier)
    {
        if (carrier == null || usage == null)
        {
            return;
        }

        MaterializeAccumulated(carrier);

        carrier.Usage =
            new MiniAgentMappedUsage
            {
                InputTokens = usage.Input,

                OutputTokens = usage.Output,

                OutputEstimated = usage.OutputEstimated,

                CacheReadTokens = usage.CacheRead,

                CacheWriteTokens = usage.CacheWrite,

                Cost = usage.Cost?.Total ?? 0
            };

        if (carrier.ProcessingTimeMs == 0
            && segmentStartTime != default)
        {
            carrier.ProcessingTimeMs =
                (int)(DateTime.UtcNow - segmentStartTime)
                    .TotalMilliseconds;
        }

        // Starts the next segment so the following carrier's time excludes this one.
        segmentStartTime = DateTime.UtcNow;

        sink.UpdateTokens(carrier);
    }

    private void DiscardPendingUsage()
    {
        pendingUsage = null;

        pendingToolCalls = 0;
    }

    private void MaterializeAccumulated(
        MiniAgentMappedMessage? carrier)
    {
        // The buffers belong only to current, so no other carrier is filled from them.
        if (carrier == null || carrier != current)
        {
            return;
        }

        if (text.Length > 0)
        {
            carrier.Text = text.ToString();
        }

        if (thinking.Length > 0)
        {
            carrier.Thinking = thinking.ToString();
        }
    }

    private void RaiseSessionIfChanged()
    {
        if (sessionFileProvider == null)
        {
            return;
        }

        string? sessionFile;

        // Exceptions from the provider are swallowed, and no session is raised.
        try
        {
            sessionFile = sessionFileProvider();
        }
        catch
        {
            return;
        }

        if (string.IsNullOrEmpty(sessionFile)
            || sessionFile == raisedSessionFile)
        {
            return;
        }

        raisedSessionFile = sessionFile;

        sink.RaiseSessionId(sessionFile);
    }

    private void EmitError(
        string? errorText,
        MiniAgentEvent source)
    {
        // Null or blank error text is replaced with NoErrorMessage.
        sink.Save(
            new MiniAgentMappedMessage
            {
                Type = MiniAgentMappedMessageType.Error,

                Text = string.IsNullOrWhiteSpace(errorText)
                    ? NoErrorMessage
                    : errorText
            },
            source);
    }

    private static bool HasText(
        MiniAgentMappedMessage? message)
    {
        return message != null
               && (!string.IsNullOrEmpty(message.Text)
                   || !string.IsNullOrEmpty(
                       message.Thinking));
    }
}
