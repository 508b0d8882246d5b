/*
 * Turns chat messages that were stored before the current message into a plain-text digest, or
 * returns null when there is nothing to include. Build keeps user inputs and non-empty assistant
 * outputs and tags each user turn that has no following reply. It then keeps the 20 most recent by
 * Id and adds lines from newest to oldest until the character budget runs out. Finally it restores
 * chronological order and wraps the lines in a fixed header and footer. IsEnabled turns the
 * feature off only for an explicit "0" or "false".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Agent.Data;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Builds a conversation digest from already-persisted history for sending context after a fresh
/// runtime start. This is product state recovery, not hidden model memory.
/// </summary>
public static class DshContextRecap
{
    public const string EnvVar = "DSH_CONTEXT_RECAP";

    /// <summary>
    /// These limits apply to the rendered lines only. The header, the footer and the newlines are
    /// not counted against MaxCharacters.
    /// </summary>
    private const int MaxMessages = 20;
    private const int MaxCharacters = 24000;
    private const int MaxMessageCharacters = 4000;

    public static bool IsEnabled(Dictionary<string, string>? chatVariables)
    {
        // A chat variable is used only when it is non-blank. Otherwise the process environment
        // variable decides.
        var raw = chatVariables != null && chatVariables.TryGetValue(EnvVar, out var chatValue) && !string.IsNullOrWhiteSpace(chatValue)
            ? chatValue
            : Environment.GetEnvironmentVariable(EnvVar);
        // An unset variable (null) counts as enabled. The value is not trimmed, so " false " also
        // counts as enabled.
        return !string.Equals(raw, "0", StringComparison.OrdinalIgnoreCase) && !string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase);
    }

    public static string? Build(IEnumerable<ChatMessage> messages, int currentMessageId)
    {
        if (messages == null) return null;

        var records = new List<(int Id, bool IsUser, string Text)>();
        foreach (var message in messages)
        {
            if (message == null || message.Id <= 0) continue;
            // A currentMessageId of zero or less turns the cutoff off. Otherwise the current
            // message and any message with a higher Id are left out.
            if (currentMessageId > 0 && message.Id >= currentMessageId) continue;
            var line = RenderLine(message, out bool isUser);
            if (line != null) records.Add((message.Id, isUser, line));
        }
        if (records.Count == 0) return null;

        for (var i = 0; i < records.Count; i++)
        {
            if (!records[i].IsUser) continue;
            // The check uses enumeration order, before the sort by Id, and sees only rendered
            // records. For user(1), user(2), assistant(3), only record 1 gets the tag.
            if (i + 1 >= records.Count || records[i + 1].IsUser)
            {
                var (userId, _, text) = records[i];
                records[i] = (userId, true, text + " [no assistant reply was recorded for this turn]");
            }
        }

        var selected = records.OrderBy(record => record.Id).TakeLast(MaxMessages).ToList();
        var lines = new List<string>();
        var remaining = MaxCharacters;
        // The loop walks from newest to oldest and stops at the first line that does not fit, so
        // older lines are dropped even if they are shorter. For lines of 10000, 10000 and 5000
        // characters taken newest first, 4000 characters are left after two lines, and the third
        // line ends the loop.
        for (int i = selected.Count - 1; i >= 0; i--)
        {
            // A line that exactly uses up the remaining budget is still accepted, since the check
            // fails only when the result would go below zero.
            if (remaining - selected[i].Text.Length < 0)
                break;
            remaining -= selected[i].Text.Length;
            lines.Add(selected[i].Text);
        }
        lines.Reverse();
        if (lines.Count == 0) return null;

        var builder = new StringBuilder();
        builder.AppendLine("The following is a summary of the previous conversation in this chat, restored after a runtime restart. The agent runtime was replaced and could not resume its prior session, so this digest preserves the conversation intent. The most recent messages are at the end.");
        builder.AppendLine();
        foreach (var line in lines)
            builder.AppendLine(line);
        builder.AppendLine();
        builder.Append("End of summary. Respond to the message that follows only — do not repeat or continue work described above.");
        return builder.ToString();
    }

    private static string? RenderLine(ChatMessage message, out bool isUser)
    {
        // isUser depends on Role alone. It matters only when a line is returned, because null
        // lines are dropped.
        isUser = message.Role == "user";
        if (message.Role == "user" && message.MessageType == "userInput" && message.Content is UserInputMessageContent user)
            return "User: " + Truncate(user.Text);
        if (message.Role == "assistant" && message.MessageType == "output" && message.Content is AssistantMessageContent assistant && !string.IsNullOrEmpty(assistant.Content))
            return "Assistant: " + Truncate(assistant.Content);
        return null;
    }

    private static string Truncate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // For example, a 5000-character text becomes its first 4000 characters followed by "
        // [truncated]".
        return text.Length > MaxMessageCharacters ? text[..MaxMessageCharacters] + " [truncated]" : text;
    }
}
