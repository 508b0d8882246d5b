/*
 * Plans how to resume a chat from a chosen message. It finds the user input that opened the turn
 * containing that message, and counts earlier user inputs with exactly the same text so the turn
 * can be found again by text and occurrence. It then decides whether to re-send that text or a
 * fixed continuation prompt, and from which message to delete.
 */
using Agent.Data;

namespace Agent.Services.AgentBackends;

public static class ResumeFromPlanner
{
    public const string ContinuationPrompt = "Continue the conversation from this point.";

    public sealed class ResumeFromPlan
    {
        public bool Regenerate { get; init; }
        public string Prompt { get; init; }
        public int DeleteFromMessageId { get; init; }
        public bool DeleteInclusive { get; init; }
        public string AnchorUserText { get; init; }
        public int AnchorOccurrence { get; init; }
    }

    public static ResumeFromPlan Plan(IReadOnlyList<ChatMessage> messagesById, int messageId)
    {
        if (messagesById == null || !messagesById.Any(m => m.Id == messageId))
            throw new InvalidOperationException($"Message {messageId} not found in this chat");

        // Takes the last userInput row in list order with Id at or below messageId.
        var turnUserRow = messagesById.LastOrDefault(m =>
            m.Id <= messageId && m.Role == "user" && m.MessageType == "userInput");
        if (turnUserRow == null)
            throw new InvalidOperationException($"Message {messageId} comes before the first user message — there is no turn to resume from");

        var anchorText = UserText(turnUserRow);
        // Ordinal count of earlier inputs with equal text: if two earlier inputs read "hi" and
        // this one does too, occurrence is 2.
        var occurrence = messagesById.Count(m =>
            m.Id < turnUserRow.Id && m.Role == "user" && m.MessageType == "userInput" && string.Equals(UserText(m), anchorText, StringComparison.Ordinal));

        // Picking the user message itself regenerates it, deleting it and everything after.
        if (turnUserRow.Id == messageId)
        {
            return new ResumeFromPlan
            {
                Regenerate = true,
                Prompt = anchorText,
                DeleteFromMessageId = messageId,
                DeleteInclusive = true,
                AnchorUserText = anchorText,
                AnchorOccurrence = occurrence
            };
        }

        var nextUser = messagesById.FirstOrDefault(m =>
            m.Id > turnUserRow.Id && m.Role == "user" && m.MessageType == "userInput");
        return new ResumeFromPlan
        {
            Regenerate = false,
            Prompt = ContinuationPrompt,
            DeleteFromMessageId = nextUser?.Id ?? messagesById[^1].Id,
            DeleteInclusive = nextUser != null,
            AnchorUserText = anchorText,
            AnchorOccurrence = occurrence
        };
    }

    private static string UserText(ChatMessage message) => message.Content is UserInputMessageContent u ? u.Text ?? string.Empty : string.Empty;
}
