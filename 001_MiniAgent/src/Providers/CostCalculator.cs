/*
 * Prices one response's token usage from per-million rates, writing each component and their sum
 * into usage.Cost, and does nothing when no rates are known.
 */
using MiniAgent.Types;

namespace MiniAgent.Providers;

public static class CostCalculator
{
    private const double TokensPerMillion = 1_000_000.0;

    public static void Calculate(ModelCost? cost, Usage usage)
    {
        if (cost is null)
        {
            return;
        }

        long cacheWrite1h = usage.CacheWrite1h ?? 0;
        long cacheWrite = usage.CacheWrite - cacheWrite1h;

        usage.Cost.Input = cost.Input * usage.Input / TokensPerMillion;
        usage.Cost.Output = cost.Output * usage.Output / TokensPerMillion;
        usage.Cost.CacheRead = cost.CacheRead * usage.CacheRead / TokensPerMillion;
        // Tokens written with the one-hour cache are priced at twice the input rate and the rest
        // at the cache-write rate; e.g. CacheWrite 1000 with CacheWrite1h 400 bills 600 at
        // cacheWrite and 400 at 2 × input.
        usage.Cost.CacheWrite = (cost.CacheWrite * cacheWrite + cost.Input * 2 * cacheWrite1h) / TokensPerMillion;
        usage.Cost.Total = usage.Cost.Input + usage.Cost.Output + usage.Cost.CacheRead + usage.Cost.CacheWrite;
    }
}
