/*
 * Drives one agent run: it asks the model for an assistant reply, records it, runs any tool calls
 * it requested and asks again, until a reply has no tool calls, fails or is aborted. RunAsync owns
 * the outer loop. StreamAssistantAsync streams a single reply and retries retryable errors with a
 * doubling backoff. ExecuteToolCallsAsync schedules the requested tools, grouping adjacent
 * parallel-safe calls to run concurrently. Every message the run produces goes to
 * session.AddMessage together with runMessages, and that list is reported in AgentEndEvent.
 */
using System.Text.Json;
using MiniAgent.Events;
using MiniAgent.Providers;
using MiniAgent.Tools;
using MiniAgent.Types;

namespace MiniAgent.Core;

internal sealed class AgentLoop
{
    /// <summary>
    /// Number of retries after the first streaming attempt, so a retryable error allows up to four
    /// requests in total.
    /// </summary>
    internal const int MaxRetries = 3;

    /// <summary>
    /// {0} is the tool name. This text becomes the error result for every call of a reply that
    /// stopped at the output limit, because the arguments of those calls may be cut off.
    /// </summary>
    private const string TruncatedToolCallMessage = "Tool call \"{0}\" was not executed: the response hit the output token limit, so its arguments may be truncated. Re-issue the tool call with complete arguments.";

    /// <summary>
    /// {0} is filled with the current model's MaxTokens when a length stop left no text and no tool
    /// calls.
    /// </summary>
    private const string TruncatedResponseMessage = "The response hit the output token limit ({0} tokens) and was truncated before it produced any text or tool calls. Raise the output limit (miniagent.yml maxOutputTokens or the MINI_PROFILE_MAX_OUTPUT_TOKENS variable) or lower the thinking level, then re-send the prompt.";

    private readonly MiniAgentSession session;

    /// <summary>
    /// Collects every message added during this run; it is passed to each session.AddMessage call
    /// and carried by AgentEndEvent.
    /// </summary>
    private readonly List<AgentMessage> runMessages;

    /// <summary>
    /// Run-wide token: it stops the retry backoff, is linked into per-tool timeouts and ends tool
    /// scheduling between runs of calls.
    /// </summary>
    private readonly CancellationToken cancellation;

    public AgentLoop(MiniAgentSession session, List<AgentMessage> runMessages, CancellationToken cancellation)
    {
        this.session = session;
        this.runMessages = runMessages;
        this.cancellation = cancellation;
    }

    /// <summary>
    /// Emits AgentStartEvent, then loops. Each pass applies pending session updates and possible
    /// compaction before the request, so the model sees the current state, then streams a reply and
    /// executes its tool calls. The loop ends on an error or aborted reply or on a reply with no
    /// tool calls, and AgentEndEvent is emitted after each of these.
    /// </summary>
    public async Task RunAsync()
    {
        await session.EmitAsync(new AgentStartEvent())
            .ConfigureAwait(false);

        while (true)
        {
            session.ApplyPendingUpdates();

            await session.MaybeCompactAsync(
                    cancellation)
                .ConfigureAwait(false);

            var assistant = await
                StreamAssistantAsync()
                    .ConfigureAwait(false);

            // A length stop with no text and no tool calls means the reply was cut off before
            // anything usable, so it is turned into an error that tells the user how to raise the limit.
            if (assistant.StopReason == StopReason.Length
                && !assistant.Content
                    .OfType<ToolCallContent>()
                    .Any()
                && !assistant.Content
                    .OfType<TextContent>()
                    .Any())
            {
                assistant.StopReason = StopReason.Error;
                assistant.ErrorMessage = string.Format(
                    TruncatedResponseMessage,
                    session.CurrentModel.MaxTokens);
            }

            // The reply is recorded even when it failed, so the error stays in runMessages, where
            // AgentEndEvent listeners can find it.
            session.AddMessage(
                assistant,
                runMessages);

            if (assistant.StopReason
                    is StopReason.Error
                    or StopReason.Aborted)
            {
                break;
            }

            var toolCalls = assistant.Content
                .OfType<ToolCallContent>()
                .ToList();

            if (toolCalls.Count == 0)
            {
                break;
            }

            // A length stop that did include tool calls lands here. ExecuteToolCallsAsync answers
            // each of those calls with an error instead of running it, and the loop asks the model
            // again.
            await ExecuteToolCallsAsync(
                    assistant,
                    toolCalls)
                .ConfigureAwait(false);
        }

        await session.EmitAsync(
                new AgentEndEvent(runMessages))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Streams one assistant reply, emitting MessageStartEvent, each provider update as
    /// MessageUpdateEvent, and MessageEndEvent for every attempt, including failed attempts that
    /// are then retried.
    /// </summary>
    private async Task<AssistantMessage>
        StreamAssistantAsync()
    {
        // Read once before the retry loop, so every attempt sends the same system prompt.
        var systemPrompt = session.SystemPrompt;

        var attempt = 0;

        while (true)
        {
            await session
                .EmitAsync(
                    new MessageStartEvent(
                        session.BuildStartPartial()))
                .ConfigureAwait(false);

            var message = await
                session.CreateClient()
                    .StreamAsync(
                        session.CurrentModel,
                        systemPrompt,
                        session.Context,
                        session.Tools
                            .ToToolDefinitions(),
                        new ThinkingContext(
                            session.ThinkingLevel,
                            session.ThinkingBudgets),
                        async messageEvent =>
                            await session
                                .EmitAsync(
                                    new MessageUpdateEvent(
                                        messageEvent))
                                .ConfigureAwait(false),
                        cancellation,
                        cacheConversation:
                            !session.Options
                                .DisableConversationCacheBreakpoint,
                        sessionHeader: session.SessionHeader)
                    .ConfigureAwait(false);

            await session
                .EmitAsync(
                    new MessageEndEvent(message))
                .ConfigureAwait(false);

            // Success, aborted and non-retryable results return at once. An error is retried only
            // while attempt is below MaxRetries, so attempts 0 to 3 give at most four requests.
            if (message.StopReason != StopReason.Error
                || attempt >= MaxRetries
                || !RetryClassifier.IsRetryable(message))
            {
                return message;
            }

            // The backoff doubles per attempt by shifting the base delay's ticks: with a 1 s base,
            // the waits after attempts 0, 1 and 2 are 1 s, 2 s and 4 s.
            var delay = TimeSpan.FromTicks(
                session.Options.RetryBaseDelay.Ticks << attempt);

            // Reports the failed attempt as 1-based out of MaxRetries + 1, so after the first
            // failure it reads "attempt 1 of 4". The delay is formatted with the invariant
            // culture, so the number looks the same in every locale.
            var warning =
                $"session {session.Store?.SessionId ?? "new"}: retrying " +
                $"{session.CurrentModel.Provider}/{session.CurrentModel.Id} " +
                $"(attempt {attempt + 1} of {MaxRetries + 1}) after transient error: " +
                $"{message.ErrorMessage}; backoff {delay.TotalMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} ms";

            // Both sinks are optional and receive the same text.
            session.Options.WarningSink?.Invoke(warning);
            session.Options.RetrySink?.Invoke(warning);

            try
            {
                await Task
                    .Delay(delay, cancellation)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait turns the failed reply into an aborted one with no
                // error message, so RunAsync stops as an abort rather than an error.
                message.StopReason = StopReason.Aborted;
                message.ErrorMessage = null;

                return message;
            }

            attempt++;
        }
    }

    /// <summary>
    /// Walks the calls in order, taking either a run of adjacent parallel-safe calls or a single
    /// call at each step. Example: [safe A, safe B, unsafe C, safe D] runs A and B together, then C
    /// alone, then D alone, since a run of one takes the sequential path.
    /// </summary>
    private async Task ExecuteToolCallsAsync(
        AssistantMessage assistant,
        IReadOnlyList<ToolCallContent> toolCalls)
    {
        var truncated = assistant.StopReason
            == StopReason.Length;

        var index = 0;

        while (index < toolCalls.Count)
        {
            // When the reply was truncated, every call is taken singly, because none of them is
            // executed anyway.
            var runLength = truncated
                ? 1
                : ParallelRunLength(
                    toolCalls,
                    index);

            if (runLength > 1)
            {
                await ExecuteRunConcurrentlyAsync(
                        toolCalls,
                        index,
                        runLength)
                    .ConfigureAwait(false);
            }
            else
            {
                await ExecuteCallSequentiallyAsync(
                        toolCalls[index],
                        truncated)
                    .ConfigureAwait(false);
            }

            index += runLength;

            // Cancellation is checked only between runs. A run that has started finishes, and the
            // calls after it get no result message.
            if (cancellation.IsCancellationRequested)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Counts how many calls from index onward are parallel-safe in a row. It returns 1 when the
    /// first call is not, so the caller always advances.
    /// </summary>
    private int ParallelRunLength(
        IReadOnlyList<ToolCallContent> toolCalls,
        int index)
    {
        if (!IsParallelSafe(toolCalls[index]))
        {
            return 1;
        }

        var end = index + 1;

        while (end < toolCalls.Count
               && IsParallelSafe(toolCalls[end]))
        {
            end++;
        }

        return end - index;
    }

    private bool IsParallelSafe(
        ToolCallContent toolCall)
    {
        // A name that does not resolve to a tool counts as not parallel-safe.
        return session.Tools.Resolve(
                   toolCall.Name)?.IsParallelSafe == true;
    }

    private async Task ExecuteCallSequentiallyAsync(
        ToolCallContent toolCall,
        bool truncated)
    {
        await session
            .EmitAsync(
                new ToolExecutionStartEvent(
                    toolCall.Id,
                    toolCall.Name,
                    toolCall.Arguments))
            .ConfigureAwait(false);

        // For a truncated reply the tool is not run, and an error result naming the tool is
        // recorded in its place.
        var result = truncated
            ? ToolExecutionResult.Error(string.Format(
                TruncatedToolCallMessage,
                toolCall.Name))
            : await
                ExecuteToolAsync(toolCall)
                    .ConfigureAwait(false);

        await CompleteCallAsync(
                toolCall,
                result)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// All start events are emitted first, then every call is started on the thread pool, then the
    /// results are awaited and recorded in the original call order. Result messages therefore
    /// follow the request order, whatever order the tools finish in.
    /// </summary>
    private async Task ExecuteRunConcurrentlyAsync(
        IReadOnlyList<ToolCallContent> toolCalls,
        int start,
        int count)
    {
        for (var i = 0; i < count; i++)
        {
            var toolCall = toolCalls[start + i];

            await session
                .EmitAsync(
                    new ToolExecutionStartEvent(
                        toolCall.Id,
                        toolCall.Name,
                        toolCall.Arguments))
                .ConfigureAwait(false);
        }

        var tasks = new Task<ToolExecutionResult>[count];

        for (var i = 0; i < count; i++)
        {
            var toolCall = toolCalls[start + i];

            tasks[i] = Task.Run(
                () => ExecuteToolAsync(toolCall));
        }

        for (var i = 0; i < count; i++)
        {
            var result = await
                tasks[i]
                    .ConfigureAwait(false);

            await CompleteCallAsync(
                    toolCalls[start + i],
                    result)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Records the result as a ToolResultMessage keyed by the call id before emitting
    /// ToolExecutionEndEvent, so listeners see the end only after the message has been added.
    /// </summary>
    private async Task CompleteCallAsync(
        ToolCallContent toolCall,
        ToolExecutionResult result)
    {
        session.AddMessage(
            new ToolResultMessage(
                toolCall.Id,
                toolCall.Name)
            {
                Content = result.Content
                    .Cast<AgentContent>()
                    .ToList(),

                IsError = result.IsError,

                Timestamp =
                    DateTimeOffset.Now
                        .ToUnixTimeMilliseconds()
            },
            runMessages);

        await session
            .EmitAsync(
                new ToolExecutionEndEvent(
                    toolCall.Id,
                    toolCall.Name,
                    result.Content,
                    result.IsError))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves and runs one tool and turns the outcome into a ToolExecutionResult. An unknown
    /// name, a timeout or an exception thrown inside the try block becomes an error result instead
    /// of propagating.
    /// </summary>
    private async Task<ToolExecutionResult>
        ExecuteToolAsync(
            ToolCallContent toolCall)
    {
        var tool = session.Tools.Resolve(
            toolCall.Name);

        if (tool == null)
        {
            return ToolExecutionResult.Error(
                "Tool " + toolCall.Name + " not found");
        }

        var timeout = session.Options.ToolCallTimeout;

        CancellationTokenSource? timeoutSource = null;

        // A zero or negative ToolCallTimeout disables the timeout, and the tool gets the run token
        // directly. Otherwise a linked source fires on either the run token or the timeout.
        if (timeout > TimeSpan.Zero)
        {
            timeoutSource =
                CancellationTokenSource
                    .CreateLinkedTokenSource(
                        cancellation);

            timeoutSource.CancelAfter(timeout);
        }

        try
        {
            // Null arguments are sent as an empty JSON object.
            var arguments =
                JsonSerializer
                    .SerializeToElement(
                        toolCall.Arguments
                        ?? new Dictionary<string, object?>(),
                        MiniAgentJson.Options);

            return await tool
                .ExecuteAsync(
                    toolCall.Id,
                    arguments,
                    session.BuildToolContext(),
                    timeoutSource?.Token
                    ?? cancellation)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (timeoutSource != null
                  && timeoutSource
                      .IsCancellationRequested
                  && !cancellation
                      .IsCancellationRequested)
        {
            // Only a cancellation caused by the timeout, with the run token still live, is
            // reported as a timeout, e.g. "timed out after 30 seconds". Cancellation of the run
            // itself falls to the general handler below, and its exception message becomes the
            // error.
            return ToolExecutionResult.Error(
                $"Tool call {toolCall.Name} timed out " +
                $"after {timeout.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} seconds");
        }
        catch (Exception e)
        {
            return ToolExecutionResult.Error(
                e.Message);
        }
        finally
        {
            // Disposes the linked source on every path.
            timeoutSource?.Dispose();
        }
    }
}
