namespace MiniAgent.Types;

/// <summary>
/// Token counts of one assistant reply and what they cost. CacheWrite includes CacheWrite1h.
/// </summary>
public class Usage
{
    public long Input { get; set; }
    public long Output { get; set; }
    public long CacheRead { get; set; }
    public long CacheWrite { get; set; }

    /// <summary>
    /// The part of CacheWrite written with a one-hour lifetime; null when the provider does not
    /// report it.
    /// </summary>
    public long? CacheWrite1h { get; set; }

    public long Reasoning { get; set; }
    public long TotalTokens { get; set; }

    /// <summary>True when Output was estimated because the provider reported none.</summary>
    public bool OutputEstimated { get; set; }

    /// <summary>Filled by CostCalculator from the model's per-million prices.</summary>
    public UsageCost Cost { get; set; } = new();
}

/// <summary>
/// Money spent on one reply, per token kind, plus the total (not per-million prices; see
/// <see cref="ModelCost"/>).
/// </summary>
public class UsageCost
{
    public double Input { get; set; }
    public double Output { get; set; }
    public double CacheRead { get; set; }
    public double CacheWrite { get; set; }
    public double Total { get; set; }
}
