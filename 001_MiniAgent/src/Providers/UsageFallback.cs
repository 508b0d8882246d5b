using MiniAgent.Context;
using MiniAgent.Types;

namespace MiniAgent.Providers;

/// <summary>
/// A response that reported no output tokens gets an estimated output count, flagged as
/// estimated, instead of an authoritative zero; totals and cost are recomputed from it.
/// </summary>
internal static class UsageFallback
{
    /// <summary>
    /// Mutates message.Usage in place; does nothing when output was reported or the estimate is
    /// zero or negative.
    /// </summary>
    public static void EstimateMissingOutput(ModelDefinition model, AssistantMessage message)
    {
        if (message.Usage.Output != 0)
            return;

        var estimated = TokenEstimator.Estimate(message);
        if (estimated <= 0)
            return;

        message.Usage.Output = estimated;
        message.Usage.OutputEstimated = true;
        // Example: input 100, estimated 50, cache read 20, cache write 0 gives total 170.
        message.Usage.TotalTokens = message.Usage.Input + estimated
            + message.Usage.CacheRead + message.Usage.CacheWrite;
        // Runs after the totals are set so cost reflects the estimated output.
        CostCalculator.Calculate(model.Cost, message.Usage);
    }
}
