/*
 * These are shapes for Command Code's alpha endpoints (whoami, credits, subscriptions, usage
 * summary), plus CommandCodeQuotaSnapshot, which is the merged view. No JSON attributes are given,
 * so the property names must match the keys under whatever naming policy the deserializer uses.
 */
namespace Agent.Models;

/// <summary>alpha/whoami: the key's org and user.</summary>
public class CommandCodeWhoami
{
    public CommandCodeOrg? Org { get; set; }
    public CommandCodeUser? User { get; set; }
}

public class CommandCodeOrg
{
    public string? Id { get; set; }
    public string? Login { get; set; }
}

public class CommandCodeUser
{
    public string? UserName { get; set; }
}

/// <summary>alpha/billing/credits: wallets and the rolling window limits.</summary>
public class CommandCodeCreditsResponse
{
    public CommandCodeCredits? Credits { get; set; }
    public CommandCodeWindowLimits? WindowLimits { get; set; }
}

public class CommandCodeCredits
{
    /// <summary>
    /// Wallet amounts are nullable decimals, so a missing wallet stays distinct from a zero
    /// balance.
    /// </summary>
    public decimal? MonthlyCredits { get; set; }
    public decimal? PurchasedCredits { get; set; }
    public decimal? FreeCredits { get; set; }
    public string? PlanId { get; set; }
}

public class CommandCodeWindowLimits
{
    public CommandCodeWindow? FiveHour { get; set; }
    public CommandCodeWindow? Weekly { get; set; }
}

public class CommandCodeWindow
{
    /// <summary>
    /// Used and Cap are not nullable and read as 0 when absent. Any percentage derived from them
    /// must guard against a Cap of 0.
    /// </summary>
    public decimal Used { get; set; }
    public decimal Cap { get; set; }
    /// <summary>Epoch milliseconds.</summary>
    public long? ResetAt { get; set; }
}

/// <summary>alpha/billing/subscriptions.</summary>
public class CommandCodeSubscriptionsResponse
{
    public CommandCodeSubscription? Data { get; set; }
}

public class CommandCodeSubscription
{
    public string? Status { get; set; }
    public string? PlanId { get; set; }
    /// <summary>
    /// The period bounds arrive here as strings, while the snapshot's CycleStart and CycleEnd are
    /// longs, so building a snapshot has to convert them.
    /// </summary>
    public string? CurrentPeriodStart { get; set; }
    public string? CurrentPeriodEnd { get; set; }
}

/// <summary>alpha/usage/summary.</summary>
public class CommandCodeSummary
{
    public decimal? TotalCost { get; set; }
    public int? TotalCount { get; set; }
}

/// <summary>
/// This is the per-window shape the popover gets: Used, Cap and ResetAt as in CommandCodeWindow,
/// plus a derived Percentage.
/// </summary>
public class CommandCodeWindowView
{
    public decimal Used { get; set; }
    public decimal Cap { get; set; }
    public double Percentage { get; set; }
    public long? ResetAt { get; set; }
}

/// <summary>What the quota popover shows for a Command Code key.</summary>
public class CommandCodeQuotaSnapshot
{
    public string? PlanId { get; set; }
    public string? PlanName { get; set; }
    public decimal? PlanMonthlyCredits { get; set; }
    public string? Status { get; set; }
    public long? CycleStart { get; set; }
    public long? CycleEnd { get; set; }
    /// <summary>
    /// The remaining amounts are not nullable here, unlike the wallet fields they come from.
    /// TotalRemaining and TotalPool are stored fields, not computed by this class.
    /// </summary>
    public decimal MonthlyRemaining { get; set; }
    public decimal PurchasedRemaining { get; set; }
    public decimal FreeRemaining { get; set; }
    public decimal TotalRemaining { get; set; }
    public decimal TotalPool { get; set; }
    public double UsagePercent { get; set; }
    public decimal TotalSpent { get; set; }
    public int Requests { get; set; }
    public CommandCodeWindowView? FiveHour { get; set; }
    public CommandCodeWindowView? Weekly { get; set; }
    public string? UsageUrl { get; set; }
    /// <summary>
    /// FetchedAt defaults to DateTime.MinValue until it is assigned.
    /// </summary>
    public DateTime FetchedAt { get; set; }
}
