using Agent.Services;
using Microsoft.Extensions.Configuration;

namespace Agent.Services;

/// <summary>
/// Resolves per-million token prices for a model and turns token counts into costs.
/// </summary>
public class PricingService
{
    private readonly ModelService _modelService;
    private readonly IConfiguration _configuration;
    private readonly Microsoft.Extensions.Logging.ILogger<PricingService> _logger;

    public PricingService(ModelService modelService, IConfiguration configuration, Microsoft.Extensions.Logging.ILogger<PricingService> logger)
    {
        _modelService = modelService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Resolve pricing from configured model variables.
    /// Tries the given model first, then falls back to the default model,
    /// then configuration.
    /// </summary>
    public Pricing ResolvePricing(string? modelName = null)
    {
        // Try the specific model first
        Dictionary<string, string>? resolvedVars = null;
        
        if (!string.IsNullOrEmpty(modelName))
        {
            resolvedVars = ResolveModelVariables(modelName);
        }

        // If no pricing vars found from specific model, fall back to default
        if (resolvedVars == null || !HasPricingVariables(resolvedVars))
        {
            // Default variables are consulted only when the given model resolved nothing or none
            // of the four price keys. If the model has even one price key, missing prices skip the
            // default model and go to configuration.
            var defaultVars = ResolveModelVariables("default");
            if (defaultVars != null && HasPricingVariables(defaultVars))
            {
                if (resolvedVars != null)
                {
                    // Merge: specific model vars take precedence
                    foreach (var kvp in defaultVars)
                    {
                        // TryAdd keeps the model's own variables and adds only keys the model
                        // lacks, such as the default prices.
                        resolvedVars.TryAdd(kvp.Key, kvp.Value);
                    }
                }
                else
                {
                    resolvedVars = defaultVars;
                }
            }
        }

        // Resolve pricing with fallback to configuration
        return new Pricing
        {
            InputPricePerMillion = GetPricing(resolvedVars, "MODEL_INPUT_PRICE", 0.6M),
            OutputPricePerMillion = GetPricing(resolvedVars, "MODEL_OUTPUT_PRICE", 2.2M),
            CacheReadPricePerMillion = GetPricing(resolvedVars, "MODEL_CACHE_READ_PRICE", 0.11M),
            CacheWritePricePerMillion = GetPricing(resolvedVars, "MODEL_CACHE_WRITE_PRICE", 0.0M)
        };
    }

    /// <summary>
    /// Calculate cost breakdown from token usage
    /// </summary>
    public CostBreakdown CalculateCostBreakdown(int inputTokens, int outputTokens, int cacheWriteTokens, int cacheReadTokens, string? modelName = null)
    {
        var pricing = ResolvePricing(modelName);

        // The m literal makes the division decimal, whereas integer division would give 0 below a
        // million tokens. Example: 250,000 input tokens at 0.6 cost 0.15, and 1,000,000 output
        // tokens at 2.2 cost 2.2.
        var inputCost = (double)(inputTokens / 1000000m * pricing.InputPricePerMillion);
        var outputCost = (double)(outputTokens / 1000000m * pricing.OutputPricePerMillion);
        var cacheWriteCost = (double)(cacheWriteTokens / 1000000m * pricing.CacheWritePricePerMillion);
        var cacheReadCost = (double)(cacheReadTokens / 1000000m * pricing.CacheReadPricePerMillion);

        return new CostBreakdown
        {
            InputCost = inputCost,
            OutputCost = outputCost,
            CacheWriteCost = cacheWriteCost,
            CacheReadCost = cacheReadCost,
            TotalCost = inputCost + outputCost + cacheWriteCost + cacheReadCost
        };
    }

    private Dictionary<string, string>? ResolveModelVariables(string modelName)
    {
        if (string.IsNullOrEmpty(modelName))
            return null;

        try
        {
            // Any exception from ModelService becomes null after a warning, so pricing falls back
            // instead of failing.
            return _modelService.ResolveVariables(modelName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve pricing from model {ModelName}", modelName);
            return null;
        }
    }

    private static bool HasPricingVariables(Dictionary<string, string>? vars)
    {
        if (vars == null) return false;
        return vars.ContainsKey("MODEL_INPUT_PRICE") || 
               vars.ContainsKey("MODEL_OUTPUT_PRICE") ||
               vars.ContainsKey("MODEL_CACHE_READ_PRICE") ||
               vars.ContainsKey("MODEL_CACHE_WRITE_PRICE");
    }

    /// <summary>
    /// Each key is looked up in order: model variable, then configuration, then the built-in
    /// fallback. An unparsable model value is skipped, not reported.
    /// </summary>
    private decimal GetPricing(Dictionary<string, string>? resolvedVars, string key, decimal fallback)
    {
        // First try model resolved value
        if (resolvedVars != null && resolvedVars.TryGetValue(key, out var value))
        {
            // InvariantCulture makes "0.11" parse the same under any system locale.
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var decimalValue))
                return decimalValue;
        }

        // Then try configuration
        var configValue = _configuration.GetValue<decimal?>(key);
        if (configValue.HasValue)
            return configValue.Value;

        return fallback;
    }
}

/// <summary>
/// Pricing configuration for model cost calculation.
/// All values are per 1,000,000 tokens.
/// </summary>
public class Pricing
{
    /// <summary>Input token price per million tokens</summary>
    public decimal InputPricePerMillion { get; set; }

    /// <summary>Output token price per million tokens</summary>
    public decimal OutputPricePerMillion { get; set; }

    /// <summary>Cache read token price per million tokens</summary>
    public decimal CacheReadPricePerMillion { get; set; }

    /// <summary>Cache write token price per million tokens</summary>
    public decimal CacheWritePricePerMillion { get; set; }
}

/// <summary>
/// Costs are computed in decimal and stored as double, in the same unit as the prices.
/// </summary>
public struct CostBreakdown
{
    public double InputCost { get; set; }
    public double OutputCost { get; set; }
    public double CacheWriteCost { get; set; }
    public double CacheReadCost { get; set; }
    public double TotalCost { get; set; }
}
