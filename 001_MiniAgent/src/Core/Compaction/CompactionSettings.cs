/*
 * Mutable settings holding an on/off flag and two token counts, defaulting to enabled, 16384 and
 * 20000.
 */
namespace MiniAgent.Core.Compaction;

public class CompactionSettings
{
    public bool Enabled { get; set; } = true;

    public int ReserveTokens { get; set; } = 16384;

    public int KeepRecentTokens { get; set; } = 20000;
}
