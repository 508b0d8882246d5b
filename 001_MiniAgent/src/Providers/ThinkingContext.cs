using MiniAgent.Types;

namespace MiniAgent.Providers;

/// <summary>
/// Extended-thinking request for one provider call.
///
/// <para>
/// The thinking level maps onto a token budget. The default ladder is
/// minimal 1024 / low 2048 / medium 65536 / high 65536; xhigh and max use the
/// high budget. A caller with its own settings can override it with its own table.
/// </para>
/// </summary>
/// <param name="level">The thinking level to request; <see cref="ModelThinkingLevel.Off"/> means no thinking at all.</param>
/// <param name="budgets">
/// An explicit <see cref="ModelThinkingLevel"/> -> budget-in-tokens table that overrides the default
/// ladder for this request.
/// </param>
/// <example>
/// <code>
///   var thinking = new ThinkingContext(ModelThinkingLevel.High);
/// </code>
/// </example>
public class ThinkingContext(ModelThinkingLevel level, IReadOnlyDictionary<ModelThinkingLevel, int>? budgets)
{
    /// <summary>
    /// Uses only the default ladder.
    /// </summary>
    public ThinkingContext(ModelThinkingLevel level)
        : this(level, null)
    {
    }

    public ModelThinkingLevel Level { get; } = level;

    /// <summary>An explicit <see cref="ModelThinkingLevel"/> -> budget-in-tokens table, overriding the default ladder.</summary>
    public IReadOnlyDictionary<ModelThinkingLevel, int>? Budgets { get; } = budgets;

    /// <summary>
    /// Off is always 0, even if a custom table maps Off to something else.
    /// </summary>
    public int BudgetTokens
    {
        get
        {
            if (Level == ModelThinkingLevel.Off) return 0;

            // Xhigh and Max look up the High entry, so a custom table needs only a High entry to
            // cover all three.
            var key = Level is ModelThinkingLevel.Xhigh or ModelThinkingLevel.Max
                ? ModelThinkingLevel.High
                : Level;

            // A custom table may be partial; missing levels fall back to the default ladder.
            // Example: budgets {Low: 4000} with Medium gives 65536.
            return Budgets is not null && Budgets.TryGetValue(key, out var budget)
                ? budget
                : DefaultBudgets[key];
        }
    }

    /// <summary>
    /// Every enum level has an entry, so the fallback lookup cannot miss for the levels listed
    /// here.
    /// </summary>
    static readonly Dictionary<ModelThinkingLevel, int> DefaultBudgets = new()
    {
        [ModelThinkingLevel.Off] = 0,
        [ModelThinkingLevel.Minimal] = 1024,
        [ModelThinkingLevel.Low] = 2048,
        [ModelThinkingLevel.Medium] = 65536,
        [ModelThinkingLevel.High] = 65536,
        [ModelThinkingLevel.Xhigh] = 65536,
        [ModelThinkingLevel.Max] = 65536,
    };
}
