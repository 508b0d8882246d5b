/*
 * Internal sealed exception that carries only a message and adds no further state.
 */
namespace MiniAgent.Core.Compaction;

internal sealed class CompactionException : Exception
{
    public CompactionException(string message) : base(message)
    {
    }
}
