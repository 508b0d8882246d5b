namespace Agent.Models;

/// <summary>
/// OpenCode Go usage answer (zen/go/v1/usage): rolling, weekly and monthly windows.
/// </summary>
public class OpenCodeUsagePlanResponse
{
    public OpenCodeUsage? Usage { get; set; }
}

public class OpenCodeUsage
{
    public OpenCodeUsageWindow? Rolling { get; set; }
    public OpenCodeUsageWindow? Weekly { get; set; }
    public OpenCodeUsageWindow? Monthly { get; set; }
}

public class OpenCodeUsageWindow
{
    public double Percent { get; set; }
    /// <summary>ISO date-time.</summary>
    public string? ResetsAt { get; set; }
}
