namespace Agent.Models;

/// <summary>
/// Text, attachments and buttons all start empty, never null.
/// </summary>
public class AgentMessage
{
    public string Text { get; set; } = string.Empty;
    public List<AgentMessageAttachment> Attachments { get; set; } = new();
    /// <summary>Optional inline buttons rendered under the message.</summary>
    public List<AgentButton> Buttons { get; set; } = new();
}
