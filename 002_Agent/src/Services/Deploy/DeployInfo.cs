using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Deploy;

/// <summary>
/// Represents a single hot-deploy entry.
/// </summary>
public class DeployInfo
{
    /// <summary>Deploy name/ID.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Whether a deploy is currently in progress for this entry.</summary>
    public bool IsRunning { get; set; }

    /// <summary>Timestamp of the last trigger.</summary>
    public DateTime LastTrigger { get; set; }

    /// <summary>CancellationTokenSource for the current deploy flow, used for cancel.</summary>
    public CancellationTokenSource? CancellationTokenSource { get; set; }
}
