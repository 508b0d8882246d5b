/*
 * Forwards an event to an optional async callback, completing at once when none is given.
 */
using MiniAgent.Types;

namespace MiniAgent.Providers;

internal static class EventSink
{
    public static Task EmitAsync(Func<AssistantMessageEvent, Task>? onEvent, AssistantMessageEvent instance)
        => onEvent is null ? Task.CompletedTask : onEvent(instance);
}
