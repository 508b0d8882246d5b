using MiniAgent.Types;

namespace MiniAgent.Context;

/// <summary>
/// Result of estimating context size.
/// </summary>
public class ContextUsageEstimate
{
    /// <summary>
    /// Only Tokens is read by the compaction code; the other fields carry the parts of the
    /// estimate.
    /// </summary>
    public ContextUsageEstimate(long tokens, long usageTokens, long trailingTokens, int? lastUsageIndex)
    {
        Tokens = tokens;
        UsageTokens = usageTokens;
        TrailingTokens = trailingTokens;
        LastUsageIndex = lastUsageIndex;
    }

    /// <summary>The estimated context size in tokens.</summary>
    public long Tokens
    {
        get;
    }

    public long UsageTokens
    {
        get;
    }

    public long TrailingTokens
    {
        get;
    }

    public int? LastUsageIndex
    {
        get;
    }
}
