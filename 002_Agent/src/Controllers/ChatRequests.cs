/*
 * Request bodies for the chat endpoints, where string fields default to empty so an omitted
 * property binds as "" rather than null, and the label request alone allows null.
 */
namespace Agent.Controllers;

public class SendMessageRequest
{
	public int? ChatId { get; set; }
	public string Message { get; set; } = string.Empty;
	public string Model { get; set; } = string.Empty;
}

public class UpdateChatModelRequest
{
	public string Model { get; set; } = string.Empty;
}

public class UpdateChatSkillRequest
{
	public string Skill { get; set; } = string.Empty;
}

public class UpdateChatLabelRequest
{
	/// <summary>
	/// Nullable here, unlike the other request strings, so a body can send null as well as a
	/// string.
	/// </summary>
	public string? Label { get; set; }
}

public class ContinueConversationRequest
{
	public int ChatId { get; set; }

	public int MessageId { get; set; }
}

public class AgentButtonActionRequest
{
	public int ChatId { get; set; }

	public int MessageId { get; set; }

	public int ButtonIndex { get; set; }
}

public class AgentButtonAutoclickRequest
{
	public int ChatId { get; set; }

	public int MessageId { get; set; }

	public int ButtonIndex { get; set; }
}
