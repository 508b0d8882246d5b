namespace MiniAgent.Sessions;

/// <summary>
/// Session entry recording a model change.
/// </summary>
public sealed class ModelChangeEntry : SessionEntry
{
    /// <summary>
    /// The "model_change" tag must match the cases in SessionEntryConverter's Read and Write.
    /// </summary>
    public ModelChangeEntry()
        : base("model_change")
    {
    }

    public string? Provider { get; set; }

    public string? ModelId { get; set; }
}
