using System.Text.Json;
using MiniAgent.Context;
using MiniAgent.Events;
using MiniAgent.Providers;
using MiniAgent.Sessions;
using MiniAgent.Types;

namespace MiniAgent.Core.Compaction;

/// <summary>
/// Conversation compaction (the /compact flow): split the conversation at a cut point, have the
/// model write a structured summary of the older part, and persist it as a compaction entry that
/// records the summary and the first kept entry id.
/// </summary>
internal sealed class Compactor
{
    /// <summary>The reason threaded through the compaction event pair.</summary>
    internal const string Reason = "threshold";

    /// <summary>The summarization model is NOT given the MiniAgent system prompt: it is a pure
    /// summarization model of the conversation, not this harness's agent.</summary>
    private const string SummarizationSystemPrompt =
        "You are a context summarization assistant. Your task is to read a conversation between a user and an AI assistant, " +
        "then produce a structured summary following the exact format specified.\n\nDo NOT continue the conversation. " +
        "Do NOT respond to any questions in the conversation. ONLY output the structured summary.";

    /// <summary>User instructions appended to the serialized history. The section names ARE
    /// the stable invariant.</summary>
    private const string SummarizationPrompt =
        "Summarize the conversation so far. Structure: Goal, Constraints, Progress, Key Decisions, Next Steps, Critical Context. " +
        "Be specific. Keep each section concise. Preserve exact file paths, function names, and error messages.";

    /// <summary>Tool result text larger than this is truncated before summarization: a single
    /// grep can be enormous.</summary>
    private const int ToolResultMaxChars = 2000;

    private const string Unserializable = "[unserializable]";

    private readonly CompactionSettings _settings;

    public Compactor(CompactionSettings settings) => _settings = settings;

    /// <summary>Compact once the context nears its window: require strictly more than the usable
    /// window (the window minus the reserve).</summary>
    public bool ShouldCompact(long contextTokens, long contextWindow) =>
        _settings.Enabled && contextTokens > contextWindow - _settings.ReserveTokens;

    /// <summary>Walk the stored messages newest-to-oldest accumulating the shared estimate until
    /// keepRecentTokens of recent material is retained. Cuts only at valid message boundaries -
    /// never between an assistant and its tool results.</summary>
    public int FindCutPoint(IReadOnlyList<AgentMessage> messages)
    {
        // Running total of estimated tokens from the newest message backwards; the first index
        // where it reaches KeepRecentTokens is the candidate cut. Example: KeepRecentTokens 20000
        // and messages estimated 8000, 7000, 6000 from the end reach 21000 at the third, so the
        // cut snaps forward from there.
        long kept = 0;
        for (int i = messages.Count - 1; i >= 0; i--)
        {
            kept += TokenEstimator.Estimate(messages[i]);
            if (kept >= _settings.KeepRecentTokens)
            {
                return SnapForward(messages, i);
            }
        }

        // The whole context fits under keepRecentTokens: nothing old enough to summarize.
        return -1;
    }

    /// <summary>Compact the session if there is something old enough to summarize: one tool-less
    /// completion, persisted as a compaction entry, followed by a context refresh from the store.
    /// Throws <see cref="CompactionException"/> when the summarization fails.</summary>
    public async Task<bool> CompactAsync(MiniAgentSession session, CancellationToken cancellation)
    {
        IReadOnlyList<AgentMessage> messages = session.Store.Messages;
        int cut = FindCutPoint(messages);
        // A cut of 0 would summarize nothing, and -1 means no valid boundary, so both skip
        // compaction without emitting any event.
        if (cut <= 0)
        {
            return false;
        }

        // Measured before anything is appended so the end event can report the size the compaction
        // replaced.
        long tokensBefore = TokenEstimator.EstimateContext(null, messages).Tokens;

        // The start event precedes the model call, so every exit below must emit a matching end
        // event.
        await session.EmitAsync(new CompactionStartEvent()).ConfigureAwait(false);

        AssistantMessage summary = await SummarizeAsync(session, messages, cut, cancellation)
            .ConfigureAwait(false);
        // An aborted summary persists nothing and does not throw; the end event marks the abort so
        // listeners close the pair.
        if (summary.StopReason == StopReason.Aborted)
        {
            await session.EmitAsync(new CompactionEndEvent(Reason, true, null)).ConfigureAwait(false);
            return false;
        }
        if (summary.StopReason == StopReason.Error)
        {
            // The end event is emitted before throwing so listeners see the failure even though
            // the caller gets an exception.
            string message = "Auto-compaction failed: Summarization failed: " + (summary.ErrorMessage ?? "Unknown error");
            await session.EmitAsync(new CompactionEndEvent(Reason, false, message)).ConfigureAwait(false);
            throw new CompactionException(message);
        }

        // Only text blocks form the summary; thinking and any other blocks in the reply are
        // dropped.
        string text = string.Join("\n", summary.Content.OfType<TextContent>().Select(block => block.Text));
        // Indexes ContextEntries with a cut computed over Messages, which assumes the two lists
        // line up one to one.
        string firstKeptEntryId = session.Store.ContextEntries[cut].Id;
        session.Store.Append(new SessionCompactionEntry { Summary = text, FirstKeptEntryId = firstKeptEntryId, TokensBefore = tokensBefore });
        // Rebuild the live context from the store so the session immediately uses the summary plus
        // the kept tail.
        session.RefreshContextFromStore();

        // Estimate of the actually-retained context. The summarization call's own usage describes
        // the aged window and must NOT feed gauge seeding.
        long tokensAfter = TokenEstimator.EstimateContext(null, session.Store.Messages).Tokens;
        await session.EmitAsync(new CompactionEndEvent(Reason, text, firstKeptEntryId, tokensBefore, tokensAfter, summary.Usage)).ConfigureAwait(false);
        return true;
    }

    /// <summary>The first user message at or after 'from', else the first assistant message at or
    /// after it; -1 when none (one turn bigger than the keep budget).</summary>
    private static int SnapForward(IReadOnlyList<AgentMessage> messages, int from)
    {
        // Prefer a user message so the kept tail starts at a turn boundary and never separates
        // tool results from the call that produced them.
        for (int j = from; j < messages.Count; j++)
        {
            if (messages[j] is UserMessage)
            {
                return j;
            }
        }

        // No user message at or after 'from', but an assistant opening a turn is also a valid cut
        // point: a long turn that is all assistant/tool messages must not make every attempt fail.
        for (int j = from; j < messages.Count; j++)
        {
            if (messages[j] is AssistantMessage)
            {
                return j;
            }
        }

        // Only tool results remain from 'from' onward; cutting there would orphan them from their
        // assistant call.
        return -1;
    }

    private static async Task<AssistantMessage> SummarizeAsync(
        MiniAgentSession session, IReadOnlyList<AgentMessage> messages, int cut, CancellationToken cancellation)
    {
        // The summarized side goes to the model serialized (never raw: an assistant message must
        // only flow back as assistant output, per the provider contracts) - in ONE user message.
        // The summarize call is its own exchange, not the parent's round.
        var older = new List<AgentMessage>(cut);
        // Copies exactly the messages before the cut, index 0 to cut-1; the message at cut is the
        // first kept one.
        for (int i = 0; i < cut; i++)
        {
            older.Add(messages[i]);
        }

        // The whole older history travels as text in a single user message, so the provider never
        // sees replayed assistant or tool messages.
        var exchange = new List<AgentMessage> { new UserMessage(BuildPrompt(older)) { Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds() } };
        // No tools are offered, so the summarizer can only answer with text.
        return await session.CreateClient().StreamAsync(
            session.CurrentModel,
            SummarizationSystemPrompt,
            exchange,
            Array.Empty<ToolDefinition>(),
            new ThinkingContext(session.ThinkingLevel),
            null,
            cancellation,
            sessionHeader: session.SessionHeader).ConfigureAwait(false);
    }

    /// <summary>History in a conversation tag followed by the structured-summary instructions as
    /// user text.</summary>
    private static string BuildPrompt(IReadOnlyList<AgentMessage> messages)
    {
        return "<conversation>\n"
            + SerializeConversation(messages)
            + "\n</conversation>\n\n"
            + SummarizationPrompt;
    }

    /// <summary>Serialize AgentMessages for the summarizer prompt: tool calls as name(args) and
    /// tool results truncated.</summary>
    private static string SerializeConversation(IReadOnlyList<AgentMessage> messages)
    {
        var parts = new List<string>();
        // Message types not matched here are silently left out of the serialized history.
        foreach (AgentMessage message in messages) switch (message)
        {
            case UserMessage user:
                // Empty user text adds no part, so blank turns do not leave a bare prefix.
                AddIfAny(parts, "[User]: ", ContentText(user.Content, string.Empty));
                break;
            case AssistantMessage assistant:
            {
                // Thinking, text and tool calls of one assistant message become separate parts, in
                // that fixed order, regardless of their order in the content.
                var thinking = assistant.Content.OfType<ThinkingContent>().Select(block => block.Thinking).ToList();
                if (thinking.Count > 0)
                {
                    parts.Add("[Assistant thinking]: " + string.Join("\n", thinking));
                }
                var text = assistant.Content.OfType<TextContent>().Select(block => block.Text).ToList();
                if (text.Count > 0)
                {
                    parts.Add("[Assistant]: " + string.Join("\n", text));
                }
                var calls = assistant.Content.OfType<ToolCallContent>().Select(block => block.Name + "(" + FormatArguments(block.Arguments) + ")").ToList();
                if (calls.Count > 0)
                {
                    parts.Add("[Assistant tool calls]: " + string.Join("; ", calls));
                }
                break;
            }
            case ToolResultMessage result:
            {
                var output = ContentText(result.Content, string.Empty);
                if (output.Length > 0)
                {
                    parts.Add("[Tool result]: " + Truncate(output));
                }
                break;
            }
        }

        // Parts are separated by a blank line so multi-line texts stay distinguishable per
        // speaker.
        return string.Join("\n\n", parts);
    }

    private static string FormatArguments(Dictionary<string, object?>? arguments) =>
        arguments is null ? string.Empty : string.Join(", ", arguments.Select(pair => pair.Key + "=" + SafeJson(pair.Value)));

    private static string SafeJson(object? value)
    {
        try
        {
            // A failing argument value becomes a placeholder instead of aborting the whole
            // summarization.
            return JsonSerializer.Serialize(value, MiniAgentJson.Options);
        }
        catch (Exception)
        {
            return Unserializable;
        }
    }

    /// <summary>Text of stored tool-result and user content in either encoding (plain string or
    /// block array). Assistant turns are read from their typed content.</summary>
    private static string ContentText(object? content, string separator) => content switch
    {
        string text => text,
        IEnumerable<AgentContent> blocks => string.Join(separator, blocks.OfType<TextContent>().Select(block => block.Text)),
        _ => string.Empty,
    };

    /// <summary>
    /// Example: a 5000-character result keeps its first 2000 characters and gains a note that 3000
    /// more were truncated.
    /// </summary>
    private static string Truncate(string text) => text.Length > ToolResultMaxChars
        ? $"{text[..ToolResultMaxChars]}\n\n[... {text.Length - ToolResultMaxChars} more characters truncated]"
        : text;

    private static void AddIfAny(List<string> parts, string prefix, string text)
    {
        if (text.Length > 0)
        {
            parts.Add(prefix + text);
        }
    }
}
