/*
 * Reports whether a button action succeeded, plus an optional new chat id.
 */
namespace Agent.Models;

public class AgentButtonActionResult
{
    public bool Success { get; set; }
    public int? NewChatId { get; set; }
}
