namespace Agent.Models;

/// <summary>
/// Controls AutoFix behaviour (disabled by default).
/// </summary>
public class AutoFixSettings
{
    /// <summary>
    /// Master switch for AutoFix.
    /// </summary>
    public bool IsEnabled { get; set; } = false;

    /// <summary>Default per-chat value when a new AutoFix project chat is spawned.</summary>
    public bool EnabledByDefault { get; set; } = false;

    /// <summary>Poll interval in milliseconds. Default 10s.</summary>
    public int TimerIntervalMs { get; set; } = 10_000;

    /// <summary>Maximum number of AutoFix project chats allowed to run concurrently.</summary>
    public int MaxConcurrentAutomationChats { get; set; } = 1;
}
