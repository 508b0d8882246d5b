/*
 * Edits a message list in place so that each kept tool call has a result right after its assistant
 * message, and each kept result answers a call in the assistant message just before it. It removes
 * orphan results, tool call blocks that are unanswered or have no id, results whose call is gone,
 * repeated results for one id, and assistant messages left empty by these removals. It returns how
 * many blocks and messages it removed.
 */
using System.Linq;
using MiniAgent.Types;

namespace MiniAgent.Core;

internal static class ContextRepair
{
    public static int Apply(
        IReadOnlyList<AgentMessage> messages)
    {
        // Only a real List<AgentMessage> can be edited; any other list is left as is and 0 is
        // returned.
        if (messages is not List<AgentMessage> list)
        {
            return 0;
        }

        var dropped = 0;

        var index = 0;

        while (index < list.Count)
        {
            if (list[index] is not
                AssistantMessage { Content: var blocks })
            {
                // A result is reached here only when it does not follow an assistant message, so
                // it answers nothing and is dropped.
                if (list[index] is ToolResultMessage)
                {
                    list.RemoveAt(index);

                    dropped++;
                }
                else
                {
                    index++;
                }

                continue;
            }

            var resultStart = index + 1;

            var resultEnd = resultStart;

            var answered =
                new HashSet<string>();

            while (resultEnd < list.Count)
            {
                if (list[resultEnd] is not
                    ToolResultMessage result)
                {
                    break;
                }

                answered.Add(result.ToolCallId);

                resultEnd++;
            }

            var removedBlocks = 0;

            // Walks backwards so that RemoveAt does not shift blocks still to be checked.
            for (var block = blocks.Count - 1;
                 block >= 0;
                 block--)
            {
                if (blocks[block] is not ToolCallContent call)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(call.Id)
                    && answered.Contains(call.Id))
                {
                    continue;
                }

                blocks.RemoveAt(block);

                removedBlocks++;
            }

            if (blocks.Count == 0)
            {
                // An assistant message that was empty from the start is kept. One emptied by
                // removals is dropped and counted with its removed blocks, and the results after
                // it are then dropped as orphans.
                if (removedBlocks == 0)
                {
                    index++;
                }
                else
                {
                    list.RemoveAt(index);

                    dropped += removedBlocks + 1;
                }

                continue;
            }

            dropped += removedBlocks;

            var keptIds = blocks
                .OfType<ToolCallContent>()
                .Select(call => call.Id)
                .ToHashSet();

            // Example: calls a and b with results a, a, c. Call b is removed first, then c and the
            // second a, so this message adds 3 to the count, and the first result for a stays.
            for (var result = resultEnd - 1;
                 result >= resultStart;
                 result--)
            {
                if (list[result] is not ToolResultMessage toolResult
                    || (keptIds.Contains(
                            toolResult.ToolCallId)
                        && !list
                            .Skip(resultStart)
                            .Take(result - resultStart)
                            .OfType<ToolResultMessage>()
                            .Any(earlier => earlier.ToolCallId == toolResult.ToolCallId)))
                {
                    continue;
                }

                list.RemoveAt(result);

                dropped++;
            }

            index++;

            while (index < list.Count
                   && list[index] is ToolResultMessage)
            {
                index++;
            }
        }

        return dropped;
    }
}
