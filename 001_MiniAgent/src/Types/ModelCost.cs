namespace MiniAgent.Types;

/// <summary>
/// Per-million-token reference prices of a model.
/// </summary>
public class ModelCost
{
    /// <summary>
    /// Price per million tokens, e.g. 3.0 charges 0.003 for 1000 input tokens.
    /// </summary>
    public double Input { get; set; }
    public double Output { get; set; }
    public double CacheRead { get; set; }
    public double CacheWrite { get; set; }
}
