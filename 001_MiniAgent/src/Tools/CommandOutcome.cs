namespace MiniAgent.Tools;

/// <summary>
/// Result of one shell command: its (combined) output, a status line such as "Command exited with
/// code 1" or null on success, and whether it failed.
/// </summary>
internal sealed record CommandOutcome(string Text, string? Status, bool IsError);
