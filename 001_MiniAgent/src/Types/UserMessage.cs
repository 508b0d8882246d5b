using System.Collections.Generic;

namespace MiniAgent.Types;

/// <summary>
/// A user turn. Content is either a plain string or a list of content blocks.
/// </summary>
public class UserMessage : AgentMessage
{
    public UserMessage() : base("user") { }

    public UserMessage(string content) : base("user")
    {
        Content = content;
    }

    /// <summary>
    /// A <see cref="string"/> or a <see cref="List{AgentContent}"/>; never null, since the writer
    /// rejects null.
    /// </summary>
    public object Content { get; set; } = string.Empty;
}
