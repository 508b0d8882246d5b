namespace MiniAgent.Tools;

/// <summary>
/// A tool call whose arguments (or the paths they name) cannot be used; the message goes back to
/// the model as the tool's error result.
/// </summary>
public class ToolArgumentException(string message) : Exception(message);
