namespace MiniAgent.Sessions;

using MiniAgent.Types;

/// <summary>
/// Session entry carrying a single agent message.
/// </summary>
public sealed class SessionMessageEntry : SessionEntry
{
    public SessionMessageEntry()
        : base("message")
    {
    }

    /// <summary>
    /// Filled by deserializing the entry's "message" object as AgentMessage.
    /// </summary>
    public AgentMessage? Message { get; set; }
}
