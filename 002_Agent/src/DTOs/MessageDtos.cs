/*
 * JSON shapes for one agent message block sent to the client: HTML and plain text of the block,
 * its attachments, optional buttons and a button index offset.
 */
using System.Text.Json.Serialization;
using Agent.Models;

namespace Agent.DTOs;

public class AgentMessageDto
{
    [JsonPropertyName("html")]
    public string Html { get; set; } = string.Empty;

    [JsonPropertyName("plain")]
    public string Plain { get; set; } = string.Empty;

    [JsonPropertyName("attachments")]
    public List<AgentMessageAttachmentDto> Attachments { get; set; } = [];

    [JsonPropertyName("buttons")]
    public List<AgentButton>? Buttons { get; set; }

    /// <summary>
    /// Filled by SvelteHelpers.BuildAgentMessageDtos from the offset list at this block's position,
    /// or 0 when that list is shorter than the block list.
    /// </summary>
    [JsonPropertyName("buttonIndexOffset")]
    public int ButtonIndexOffset { get; set; }
}

public class AgentMessageAttachmentDto
{
    /// <summary>
    /// When built by BuildAgentMessageDtos this is either "image" or "file"; it defaults to "file".
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "file";

    [JsonPropertyName("src")]
    public string Src { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("isLocal")]
    public bool IsLocal { get; set; }
}
