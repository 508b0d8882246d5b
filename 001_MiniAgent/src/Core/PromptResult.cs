/*
 * Immutable snapshots for callers. MiniAgentState reports the model pattern, thinking level,
 * streaming flag, session location and message count. PromptResult reports a prompt's outcome with
 * its messages and session location.
 */
using MiniAgent.Types;

namespace MiniAgent.Core;

public sealed class MiniAgentState
{
    public MiniAgentState(
        string modelPattern,
        ModelThinkingLevel thinkingLevel,
        bool isStreaming,
        string? sessionFile,
        string? sessionId,
        int messageCount)
    {
        ModelPattern = modelPattern;
        ThinkingLevel = thinkingLevel;
        IsStreaming = isStreaming;
        SessionFile = sessionFile;
        SessionId = sessionId;
        MessageCount = messageCount;
    }

    public string ModelPattern { get; }

    public ModelThinkingLevel ThinkingLevel { get; }

    public bool IsStreaming { get; }

    public string? SessionFile { get; }

    public string? SessionId { get; }

    public int MessageCount { get; }
}

public sealed class PromptResult
{
    /// <summary>
    /// Private, so results come only from Succeeded or Failed, which fix how Success pairs with
    /// ErrorMessage.
    /// </summary>
    private PromptResult(bool success, string? errorMessage, IReadOnlyList<AgentMessage> messages,
        string? sessionFile, string? sessionId)
    {
        Success = success;
        ErrorMessage = errorMessage;
        Messages = messages;
        SessionFile = sessionFile;
        SessionId = sessionId;
    }

    public bool Success { get; }
    public string? ErrorMessage { get; }
    public IReadOnlyList<AgentMessage> Messages { get; }
    public string? SessionFile { get; }
    public string? SessionId { get; }

    /// <summary>
    /// Success results always carry a null ErrorMessage.
    /// </summary>
    public static PromptResult Succeeded(IReadOnlyList<AgentMessage> messages, string? sessionFile, string? sessionId)
        => new(true, null, messages, sessionFile, sessionId);

    /// <summary>
    /// A null message list becomes an empty one, so a failed result never exposes null Messages.
    /// </summary>
    public static PromptResult Failed(string errorMessage, IReadOnlyList<AgentMessage> messages, string? sessionFile, string? sessionId)
        => new(false, errorMessage, messages ?? [], sessionFile, sessionId);
}
