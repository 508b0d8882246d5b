namespace Agent.Models;

public class AgentMessageAttachment
{
    /// <summary>
    /// Absolute file path on the agent host's local filesystem, an http(s)
    /// URL, or a data: URI.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Optional file name for sources that carry none (e.g. data URIs).
    /// </summary>
    public string FileName { get; set; }
    /// <summary>
    /// Discriminator for delivery surfaces that render different attachment
    /// types differently.
    /// </summary>
    public AgentMessageAttachmentKind Kind { get; set; }
}
