/*
 * Streams a chat completion from an OpenAI-compatible /chat/completions endpoint and builds one
 * AssistantMessage from it. StreamAsync checks the model settings, sets the headers and a JSON
 * body, sends the request, and hands a successful response stream to ReadStream. BuildRequestBody
 * turns the system prompt, history and tools into the wire shape. ReadStream parses each
 * server-sent event as JSON, records usage and finish_reason, and routes each delta through
 * ApplyDelta into text, thinking and tool-call blocks, emitting start and delta events through
 * onEvent. Buffered text, thinking and tool arguments are written into the blocks by FinishBlocks,
 * which emits end events before the stop reason is settled, and failures come back as the message
 * with an error stop reason.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using MiniAgent.Types;

namespace MiniAgent.Providers;

/// <summary>
/// The client is built with false as its second argument, so disposing it leaves the handler
/// undisposed. The optional user agent is sent only when it is non-empty.
/// </summary>
public class OpenAICompletionsClient(HttpMessageHandler? handler, string? userAgent = null) : IModelClient
{
    public const string ApiName = "openai-completions";

    /// <summary>OpenAI-compatible reasoning delta fields, in preference order.</summary>
    private static readonly string[] ReasoningFields = ["reasoning_content", "reasoning", "reasoning_text"];

    private static readonly JsonSerializerOptions RequestOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// There is no timeout, so a streamed completion can run as long as the provider keeps sending.
    /// It stops only through the cancellation token passed to StreamAsync.
    /// </summary>
    private readonly HttpClient http = new(handler ?? new HttpClientHandler(), false)
    {
        Timeout = Timeout.InfiniteTimeSpan
    };
    private readonly string? userAgent = userAgent;

    /// <param name="cacheConversation">
    /// Backend cache defaults are enough for OpenAI-compatible clients; prompt markers stay on the
    /// Messages API.
    /// </param>
    public async Task<AssistantMessage> StreamAsync(
        ModelDefinition model,
        string systemPrompt,
        IReadOnlyList<AgentMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        ThinkingContext thinking,
        Func<AssistantMessageEvent, Task> onEvent,
        CancellationToken cancellationToken,
        bool cacheConversation = true,
        SessionIdentityHeader? sessionHeader = null)
    {
        // The message is created first so every exit path returns the same object, stamped with
        // the model identity and a Unix-millisecond start time. That includes configuration errors
        // and exceptions.
        var output = new AssistantMessage
        {
            Api = model.Api,
            Provider = model.Provider,
            Model = model.Id,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        try
        {
            // A configuration problem is reported as an error message, and no request is sent.
            var configurationError = CheckConfiguration(model);
            if (configurationError is not null) return Fail(output, configurationError);

            using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl(model));
            // An empty ApiKey still yields a bare bearer value here. AddModelHeaders runs later,
            // so a configured Authorization header replaces this one.
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {model.ApiKey}");
            if (!string.IsNullOrEmpty(userAgent)) request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            if (sessionHeader is not null) request.Headers.TryAddWithoutValidation(sessionHeader.Name, sessionHeader.Value);
            // Order matters: model headers go last and overwrite any header of the same name set
            // above, including User-Agent and the session header.
            AddModelHeaders(request, model);
            request.Content = new StringContent(
                BuildRequestBody(model, systemPrompt, messages, tools, thinking).ToJsonString(RequestOptions),
                Encoding.UTF8,
                "application/json");

            // ResponseHeadersRead returns as soon as the headers arrive, so events are processed
            // while the body is still streaming.
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // On an HTTP error the whole body is read so the provider's error text can go into
                // the message.
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                return Fail(output, ProviderErrors.FormatHttpError((int)response.StatusCode, body));
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await ReadStream(model, output, stream, onEvent, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through the caller's token lands here. Any other
            // OperationCanceledException falls to the general handler below as an error. Content
            // gathered before the abort stays in output.
            output.StopReason = StopReason.Aborted;
            output.ErrorMessage = "Request was aborted";
            UsageFallback.EstimateMissingOutput(model, output);
            return output;
        }
        catch (Exception exception)
        {
            // Any other failure becomes an error stop reason with the formatted exception text.
            // This includes a malformed chunk raised from ReadStream or an exception from onEvent.
            return Fail(output, ProviderErrors.FormatException(exception));
        }
    }

    /// <summary>
    /// Consumes server-sent events until the stream ends, using only the first choice of each
    /// chunk. The dictionaries are per-call state shared with ApplyDelta and ApplyToolCallDelta.
    /// Tool calls are found by wire index or by id, and each call's argument fragments accumulate
    /// in partialArguments until FinishBlocks parses them.
    /// </summary>
    private async Task<AssistantMessage> ReadStream(
        ModelDefinition model,
        AssistantMessage output,
        Stream stream,
        Func<AssistantMessageEvent, Task> onEvent,
        CancellationToken cancellationToken)
    {
        var toolCallsByIndex = new Dictionary<int, ToolCallContent>();
        var toolCallsById = new Dictionary<string, ToolCallContent>(StringComparer.Ordinal);
        var partialArguments = new Dictionary<ToolCallContent, StringBuilder>();
        var textAccumulator = new StringBuilder();
        var thinkingAccumulator = new StringBuilder();
        var hasFinishReason = false;
        try
        {
            await foreach (var sse in SseParser.ReadAllAsync(stream, cancellationToken))
            {
                // Events with no data are skipped before parsing.
                if (string.IsNullOrEmpty(sse.Data)) continue;
                JsonDocument doc;
                try
                {
                    doc = JsonDocument.Parse(sse.Data);
                }
                catch (JsonException exception)
                {
                    // A chunk that is not JSON aborts the whole read, and the raw data is put into
                    // the error text.
                    throw new InvalidOperationException($"Could not parse OpenAI chunk: {exception.Message}; data={sse.Data}");
                }

                using (doc)
                {
                    var chunk = doc.RootElement;
                    // The first chunk that carries an id sets ResponseId; later ids are ignored.
                    output.ResponseId ??= JsonValues.GetString(chunk, "id");
                    // Usage may arrive at chunk level (requested through include_usage) or inside
                    // the choice. Each occurrence overwrites the totals rather than adding to
                    // them.
                    if (chunk.TryGetProperty("usage", out var chunkUsage) && chunkUsage.ValueKind == JsonValueKind.Object)
                        ApplyUsage(model, output, chunkUsage);

                    // Chunks without choices, such as a usage-only chunk, end here once their
                    // usage has been recorded.
                    if (!chunk.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array ||
                        choices.GetArrayLength() == 0) continue;
                    var choice = choices[0];
                    if (choice.ValueKind != JsonValueKind.Object) continue;
                    if (choice.TryGetProperty("usage", out var choiceUsage) && choiceUsage.ValueKind == JsonValueKind.Object)
                        ApplyUsage(model, output, choiceUsage);

                    // If finish_reason appears more than once, the last one seen decides the
                    // mapped stop reason.
                    if (JsonValues.GetString(choice, "finish_reason") is { } finishReason)
                    {
                        output.RawStopReason = finishReason;
                        MapFinishReason(output, finishReason);
                        hasFinishReason = true;
                    }

                    if (choice.TryGetProperty("delta", out var delta) && delta.ValueKind == JsonValueKind.Object)
                    {
                        await ApplyDelta(
                            model,
                            output,
                            delta,
                            toolCallsByIndex,
                            toolCallsById,
                            partialArguments,
                            textAccumulator,
                            thinkingAccumulator,
                            onEvent);
                    }
                }
            }
        }
        finally
        {
            // Runs even when reading throws, so text and thinking received before a failure or
            // abort are visible in the message that StreamAsync's handlers return.
            MaterializeText(output, textAccumulator, thinkingAccumulator);
        }

        // End events and argument parsing happen only when the stream completed without throwing.
        await FinishBlocks(output, partialArguments, textAccumulator, thinkingAccumulator, onEvent);
        UsageFallback.EstimateMissingOutput(model, output);

        // A token cancelled without the read throwing still reports Aborted, overriding any
        // finish_reason.
        if (cancellationToken.IsCancellationRequested)
        {
            output.StopReason = StopReason.Aborted;
            output.ErrorMessage = "Request was aborted";
            return output;
        }

        // With no finish_reason, visible text or a tool call counts as a normal stop. A reply that
        // holds only thinking, or nothing, is an error.
        if (!hasFinishReason)
        {
            if (output.Content.Any(block => block is TextContent or ToolCallContent))
                output.StopReason = StopReason.Stop;
            else
            {
                output.StopReason = StopReason.Error;
                output.ErrorMessage = "Provider stream ended without finish_reason or content";
            }
        }
        // Error states are returned as they are, so the tool-use upgrade below cannot mask them.
        // This covers content_filter and unknown reasons.
        if (output.StopReason == StopReason.Error) return output;
        // Pi for OpenAI completions only upgrades stop -> toolUse from content. tool_calls in the
        // raw stream should remain distinguishable even when malformed output materialized no blocks.
        if (output.StopReason == StopReason.Stop && output.Content.Any(block => block is ToolCallContent))
            output.StopReason = StopReason.ToolUse;
        return output;
    }

    /// <summary>
    /// A single delta may carry text, reasoning and tool-call fragments together, and each is
    /// handled in turn. Text and reasoning are appended to the shared builders rather than to the
    /// blocks. The index sent with each event is the block's current position in output.Content.
    /// </summary>
    private static async Task ApplyDelta(
        ModelDefinition model,
        AssistantMessage output,
        JsonElement delta,
        Dictionary<int, ToolCallContent> toolCallsByIndex,
        Dictionary<string, ToolCallContent> toolCallsById,
        Dictionary<ToolCallContent, StringBuilder> partialArguments,
        StringBuilder textAccumulator,
        StringBuilder thinkingAccumulator,
        Func<AssistantMessageEvent, Task> onEvent)
    {
        // Empty content strings are ignored, so no text block is opened for them.
        if (JsonValues.GetString(delta, "content") is { Length: > 0 } content)
        {
            var block = await EnsureTextBlock(output, onEvent);
            textAccumulator.Append(content);
            await EventSink.EmitAsync(onEvent, new TextDeltaEvent
            {
                ContentIndex = output.Content.IndexOf(block),
                Delta = content
            });
        }

        // Only the first non-empty field in ReasoningFields order is used per delta, so a delta
        // carrying several of them adds only one.
        foreach (var field in ReasoningFields)
        {
            if (JsonValues.GetString(delta, field) is { Length: > 0 } reasoning)
            {
                // The field name becomes the thinking block's signature, which
                // ConvertAssistantMessage later uses to pick the replay field. For pass-back
                // models, reasoning is recorded as reasoning_content.
                var thinkingSignature = NormalizeReasoningField(model, field);
                // The signature stays with the first thinking block. Later deltas reuse that block
                // even when they arrive under another field name.
                var block = await EnsureThinkingBlock(output, thinkingSignature, onEvent);
                thinkingAccumulator.Append(reasoning);
                await EventSink.EmitAsync(onEvent, new ThinkingDeltaEvent
                {
                    ContentIndex = output.Content.IndexOf(block),
                    Delta = reasoning
                });
                break;
            }
        }

        if (delta.TryGetProperty("tool_calls", out var toolCalls) && toolCalls.ValueKind == JsonValueKind.Array)
        {
            foreach (var toolCall in toolCalls.EnumerateArray())
            {
                if (toolCall.ValueKind != JsonValueKind.Object) continue;
                await ApplyToolCallDelta(
                    output,
                    toolCall,
                    toolCallsByIndex,
                    toolCallsById,
                    partialArguments,
                    onEvent);
            }
        }
    }

    /// <summary>
    /// Merges one tool_calls fragment into a ToolCallContent, matching it first by index and then
    /// by id. If neither matches, a new block is appended and a start event emitted. Example:
    /// {index:0,id:"a",function:{name:"f",arguments:"{\"x\""}} creates the block and stores {"x". A
    /// later {index:0,function:{arguments:":1}"}} finds it by index and appends, giving {"x":1}.
    /// </summary>
    private static async Task ApplyToolCallDelta(
        AssistantMessage output,
        JsonElement toolCall,
        Dictionary<int, ToolCallContent> toolCallsByIndex,
        Dictionary<string, ToolCallContent> toolCallsById,
        Dictionary<ToolCallContent, StringBuilder> partialArguments,
        Func<AssistantMessageEvent, Task> onEvent)
    {
        var index = JsonValues.GetInt32(toolCall, "index");
        var id = JsonValues.GetString(toolCall, "id");
        string? name = null;
        if (toolCall.TryGetProperty("function", out var function) && function.ValueKind == JsonValueKind.Object)
            name = JsonValues.GetString(function, "name");

        ToolCallContent? block = null;
        if (index is { } wireIndex)
            toolCallsByIndex.TryGetValue(wireIndex, out block);
        if (block is null && !string.IsNullOrEmpty(id))
            toolCallsById.TryGetValue(id, out block);

        if (block is null)
        {
            // A missing id or name starts as an empty string and can be filled by later fragments.
            block = new ToolCallContent(id ?? string.Empty, name ?? string.Empty);
            if (index is { } newIndex)
                toolCallsByIndex[newIndex] = block;
            if (!string.IsNullOrEmpty(id))
                toolCallsById[id] = block;
            output.Content.Add(block);
            // Every new block gets a builder, so FinishBlocks finds one for each call that had no
            // argument fragments yet.
            partialArguments[block] = new StringBuilder();
            await EventSink.EmitAsync(onEvent, new ToolCallStartEvent
            {
                ContentIndex = output.Content.Count - 1,
                Id = block.Id,
                ToolName = block.Name
            });
        }

        // Links the index to a block that was found only by id, so later fragments carrying just
        // the index still match. TryAdd leaves an existing mapping untouched.
        if (index is { } sameIndex)
            toolCallsByIndex.TryAdd(sameIndex, block);
        // Id and name are filled only while empty, so a later fragment cannot rename a call. Any
        // new id is still mapped to this block.
        if (string.IsNullOrEmpty(block.Id) && !string.IsNullOrEmpty(id))
            block.Id = id!;
        if (!string.IsNullOrEmpty(id)) toolCallsById[id] = block;
        if (string.IsNullOrEmpty(block.Name) && !string.IsNullOrEmpty(name)) block.Name = name!;

        // Arguments arrive as raw JSON text fragments that are not valid on their own. They are
        // concatenated here and parsed only in FinishBlocks.
        if (toolCall.TryGetProperty("function", out var updatedFunction) &&
            updatedFunction.ValueKind == JsonValueKind.Object)
        {
            var delta = JsonValues.GetString(updatedFunction, "arguments");
            if (!string.IsNullOrEmpty(delta))
            {
                // The fallback builder covers a block missing from partialArguments, so the append
                // always has a target.
                partialArguments.TryGetValue(block, out var builder);
                builder ??= new StringBuilder();
                builder.Append(delta);
                partialArguments[block] = builder;
                await EventSink.EmitAsync(onEvent, new ToolCallDeltaEvent
                {
                    ContentIndex = output.Content.IndexOf(block),
                    Delta = delta
                });
            }
        }
    }

    /// <summary>
    /// Writes buffered text into the blocks, then walks output.Content in order and emits one end
    /// event per block. Tool-call arguments are parsed from the concatenated fragments.
    /// </summary>
    private static async Task FinishBlocks(
        AssistantMessage output,
        Dictionary<ToolCallContent, StringBuilder> partialArguments,
        StringBuilder textAccumulator,
        StringBuilder thinkingAccumulator,
        Func<AssistantMessageEvent, Task> onEvent)
    {
        // Rewriting from the builders replaces the block text with the full buffer, so calling
        // this again after ReadStream's finally changes nothing.
        MaterializeText(output, textAccumulator, thinkingAccumulator);
        foreach (var content in output.Content)
        {
            if (content is TextContent text)
            {
                await EventSink.EmitAsync(onEvent, new TextEndEvent
                {
                    ContentIndex = output.Content.IndexOf(content),
                    Content = text.Text
                });
            }
            else if (content is ThinkingContent thinking)
            {
                await EventSink.EmitAsync(onEvent, new ThinkingEndEvent
                {
                    ContentIndex = output.Content.IndexOf(content),
                    Content = thinking.Thinking
                });
            }
            else if (content is ToolCallContent tool)
            {
                partialArguments.TryGetValue(tool, out var raw);
                tool.Arguments = JsonValues.ParseObject(raw?.ToString());
                await EventSink.EmitAsync(onEvent, new ToolCallEndEvent
                {
                    ContentIndex = output.Content.IndexOf(content),
                    ToolCall = tool
                });
            }
        }
    }

    /// <summary>
    /// Only the first text block and the first thinking block receive the buffers, matching
    /// EnsureTextBlock and EnsureThinkingBlock, which never create a second one. An empty buffer
    /// leaves the block text unchanged.
    /// </summary>
    private static void MaterializeText(
        AssistantMessage output,
        StringBuilder textAccumulator,
        StringBuilder thinkingAccumulator)
    {
        if (textAccumulator.Length > 0 && output.Content.OfType<TextContent>().FirstOrDefault() is { } text)
            text.Text = textAccumulator.ToString();
        if (thinkingAccumulator.Length > 0 && output.Content.OfType<ThinkingContent>().FirstOrDefault() is { } thinking)
            thinking.Thinking = thinkingAccumulator.ToString();
    }

    /// <summary>
    /// Returns the message's existing text block, or appends one and emits its start event. Text
    /// that arrives after a text block exists joins that block, even when tool calls came in
    /// between.
    /// </summary>
    private static async Task<TextContent> EnsureTextBlock(AssistantMessage output, Func<AssistantMessageEvent, Task> onEvent)
    {
        foreach (var content in output.Content)
            if (content is TextContent existing) return existing;
        var created = new TextContent(string.Empty);
        output.Content.Add(created);
        await EventSink.EmitAsync(onEvent, new TextStartEvent { ContentIndex = output.Content.Count - 1 });
        return created;
    }

    private static async Task<ThinkingContent> EnsureThinkingBlock(
        AssistantMessage output,
        string signature,
        Func<AssistantMessageEvent, Task> onEvent)
    {
        foreach (var content in output.Content)
            if (content is ThinkingContent existing) return existing;
        // The signature is fixed by the reasoning delta that opened the block.
        var created = new ThinkingContent(string.Empty) { ThinkingSignature = signature };
        output.Content.Add(created);
        await EventSink.EmitAsync(onEvent, new ThinkingStartEvent { ContentIndex = output.Content.Count - 1 });
        return created;
    }

    /// <summary>
    /// Maps a usage object onto output.Usage, splitting prompt tokens into fresh input, cache reads
    /// and cache writes. Cache reads come from prompt_tokens_details.cached_tokens, then top-level
    /// prompt_cache_hit_tokens, then top-level cached_tokens. Example: prompt 1000, cached 200,
    /// cache write 50 and completion 300 give Input 750, CacheRead 200, CacheWrite 50 and Total
    /// 1300. Input is clamped at zero if the cache counts exceed the prompt.
    /// </summary>
    private static void ApplyUsage(ModelDefinition model, AssistantMessage output, JsonElement usage)
    {
        var promptTokens = JsonValues.GetInt64(usage, "prompt_tokens") ?? 0;
        long? cachedTokens = null;
        long? cacheWriteTokens = null;
        if (usage.TryGetProperty("prompt_tokens_details", out var promptDetails) && promptDetails.ValueKind == JsonValueKind.Object)
        {
            cachedTokens = JsonValues.GetInt64(promptDetails, "cached_tokens");
            cacheWriteTokens = JsonValues.GetInt64(promptDetails, "cache_write_tokens");
        }
        cachedTokens ??= JsonValues.GetInt64(usage, "prompt_cache_hit_tokens");
        cachedTokens ??= JsonValues.GetInt64(usage, "cached_tokens");
        var cached = cachedTokens ?? 0;
        var cacheWrite = cacheWriteTokens ?? 0;

        var completionTokens = JsonValues.GetInt64(usage, "completion_tokens") ?? 0;
        long? reasoningTokens = null;
        if (usage.TryGetProperty("completion_tokens_details", out var completionDetails) &&
            completionDetails.ValueKind == JsonValueKind.Object)
        {
            reasoningTokens = JsonValues.GetInt64(completionDetails, "reasoning_tokens");
        }

        output.Usage.Input = Math.Max(0, promptTokens - cached - cacheWrite);
        // Reasoning tokens are stored separately and are not added to TotalTokens.
        output.Usage.Output = completionTokens;
        output.Usage.CacheRead = cached;
        output.Usage.CacheWrite = cacheWrite;
        output.Usage.Reasoning = reasoningTokens ?? 0;
        output.Usage.TotalTokens = output.Usage.Input + completionTokens + cached + cacheWrite;
        // Cost is calculated again from the latest counts each time usage is applied.
        CostCalculator.Calculate(model.Cost, output.Usage);
    }

    /// <summary>
    /// Known reasons map to Stop, Length or ToolUse. Any other value, including an empty one,
    /// becomes an error that names it rather than passing as success.
    /// </summary>
    private static void MapFinishReason(AssistantMessage output, string reason)
    {
        switch (reason)
        {
            case "stop":
            case "end":
                output.StopReason = StopReason.Stop;
                break;
            case "length":
                output.StopReason = StopReason.Length;
                break;
            case "tool_calls":
            case "function_call":
                output.StopReason = StopReason.ToolUse;
                break;
            // Refusal/content-filtering is an API-level error (Pi throws). Do not synthesize a
            // successful empty assistant message even when the filter happened to omit content.
            case "content_filter":
                output.StopReason = StopReason.Error;
                output.ErrorMessage = "Provider finish_reason: content_filter";
                break;
            default:
                output.StopReason = StopReason.Error;
                output.ErrorMessage = $"Provider finish_reason: {reason}";
                break;
        }
    }

    /// <summary>
    /// A non-empty Authorization header in the model headers, matched in any case, stands in for
    /// the API key.
    /// </summary>
    private static string? CheckConfiguration(ModelDefinition model)
    {
        if (string.IsNullOrEmpty(model.BaseUrl))
            return $"No baseUrl for provider: {model.Provider}";
        if (string.IsNullOrEmpty(model.ApiKey) && !HasHeader(model.Headers, "authorization"))
            return $"No API key for provider: {model.Provider}";
        return null;
    }

    /// <summary>
    /// Trailing slashes are trimmed first, so a base ending in /v1/ gives .../v1/chat/completions
    /// without a double slash.
    /// </summary>
    private static string BuildUrl(ModelDefinition model) =>
        model.BaseUrl.TrimEnd('/') + "/chat/completions";

    /// <summary>
    /// Always requests streaming with a final usage report. Tools are sent only when there are any,
    /// and max_tokens only when it is positive.
    /// </summary>
    private static JsonNode BuildRequestBody(
        ModelDefinition model,
        string systemPrompt,
        IReadOnlyList<AgentMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        ThinkingContext thinking)
    {
        var body = new JsonObject
        {
            ["model"] = model.Id,
            ["messages"] = ConvertMessages(model, systemPrompt, messages, tools),
            ["stream"] = true,
            ["stream_options"] = new JsonObject { ["include_usage"] = true }
        };
        if (tools.Count > 0) body["tools"] = ConvertTools(tools);
        if (model.MaxTokens > 0) body["max_tokens"] = model.MaxTokens;
        // reasoning_effort is sent only for models flagged as reasoning. For Off it is omitted
        // unless the level map supplies an explicit value.
        if (model.Reasoning)
        {
            if (thinking.Level != ModelThinkingLevel.Off)
            {
                body["reasoning_effort"] = MapEffort(model, thinking.Level);
            }
            else if (model.ThinkingLevelMap is not null &&
                     model.ThinkingLevelMap.TryGetValue(ModelThinkingLevel.Off, out var preferred) &&
                     preferred is not null)
            {
                // Send the disablement shape only when the model maps an explicit value for off.
                body["reasoning_effort"] = preferred;
            }
        }
        return body;
    }

    /// <summary>
    /// A non-null value from ThinkingLevelMap wins. Otherwise the enum name goes through the
    /// camelCase policy, which lowercases its first letter.
    /// </summary>
    private static string MapEffort(ModelDefinition model, ModelThinkingLevel level)
    {
        if (model.ThinkingLevelMap is not null &&
            model.ThinkingLevelMap.TryGetValue(level, out var mapped) &&
            mapped is not null) return mapped;
        return JsonNamingPolicy.CamelCase.ConvertName(level.ToString());
    }

    /// <summary>
    /// Builds the messages array in history order: the optional system message first, then user,
    /// assistant and tool-result messages. Other message types are dropped, and a run of tool
    /// results is consumed in one step.
    /// </summary>
    private static JsonArray ConvertMessages(
        ModelDefinition model,
        string systemPrompt,
        IReadOnlyList<AgentMessage> messages,
        IReadOnlyList<ToolDefinition> tools)
    {
        var result = new JsonArray();
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            result.Add(new JsonObject
            {
                ["role"] = "system",
                ["content"] = systemPrompt
            });
        }

        // A replay reasoning field is only selected when tools are offered.
        var reasoningField = tools.Count == 0
            ? null
            : ReasoningField(model, messages) ?? ThinkingModeFallbackField(model);

        for (var idx = 0; idx < messages.Count; idx++)
        {
            var message = messages[idx];
            switch (message)
            {
                case UserMessage user:
                    ConvertUserMessage(result, user);
                    break;
                case AssistantMessage assistant:
                    ConvertAssistantMessage(result, model, assistant, reasoningField);
                    break;
                case ToolResultMessage:
                    // ConvertToolResults returns the index of the last result it consumed, so the
                    // loop's increment lands on the next message that is not a tool result.
                    idx = ConvertToolResults(result, messages, idx);
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Scans history from the oldest message and returns the normalized signature of the first
    /// non-blank thinking block that names a known reasoning field. Unknown signatures are skipped.
    /// </summary>
    private static string? ReasoningField(ModelDefinition model, IReadOnlyList<AgentMessage> messages)
    {
        foreach (var assistant in messages.OfType<AssistantMessage>())
            foreach (var thinking in assistant.Content.OfType<ThinkingContent>())
                if (!string.IsNullOrWhiteSpace(thinking.Thinking))
                {
                    var field = NormalizeReasoningField(model, thinking.ThinkingSignature);
                    if (field is "reasoning_content" or "reasoning" or "reasoning_text") return field;
                }
        return null;
    }

    /// <summary>
    /// Used when history has no usable thinking block. Pass-back models still get
    /// reasoning_content, so their assistant messages carry an empty companion field.
    /// </summary>
    private static string? ThinkingModeFallbackField(ModelDefinition model) =>
        SpeaksDeepSeekPassBack(model) ? "reasoning_content" : null;

    /// <summary>
    /// Only the name reasoning is rewritten, and only for pass-back models. Every other value,
    /// including null, passes through.
    /// </summary>
    private static string? NormalizeReasoningField(ModelDefinition model, string? field) =>
        field == "reasoning" && SpeaksDeepSeekPassBack(model) ? "reasoning_content" : field;

    /// <summary>
    /// DeepSeek-style backends expect reasoning replayed as `reasoning_content`, so `reasoning` is
    /// mapped to that field and tool-dispatching assistant messages carry it even when empty.
    /// </summary>
    private static bool SpeaksDeepSeekPassBack(ModelDefinition model) =>
        IsOpencodeGo(model) ||
        model.Id?.Contains("deepseek", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Ordinal prefix match, so the case must match exactly and any provider id starting with this
    /// text qualifies.
    /// </summary>
    private static bool IsOpencodeGo(ModelDefinition model) =>
        model.Provider?.StartsWith("opencode-go", StringComparison.Ordinal) == true;

    /// <summary>
    /// Plain string content is sent as it is. Block content keeps only text blocks as typed parts,
    /// and a message with no text parts is left out. Any other content shape produces nothing.
    /// </summary>
    private static void ConvertUserMessage(JsonArray result, UserMessage user)
    {
        if (user.Content is string text)
        {
            result.Add(new JsonObject { ["role"] = "user", ["content"] = text });
            return;
        }
        if (user.Content is not IEnumerable<AgentContent> blocks) return;
        var parts = new JsonArray();
        foreach (var block in blocks.OfType<TextContent>())
        {
            parts.Add(new JsonObject
            {
                ["type"] = "text",
                ["text"] = block.Text
            });
        }
        if (parts.Count > 0) result.Add(new JsonObject { ["role"] = "user", ["content"] = parts });
    }

    /// <summary>
    /// Non-blank text blocks are concatenated with no separator into one content string. Non-blank
    /// thinking blocks are joined with newlines under one field chosen from the first block's
    /// signature. If that signature is not a known field, no reasoning is sent.
    /// </summary>
    private static void ConvertAssistantMessage(
        JsonArray result,
        ModelDefinition model,
        AssistantMessage assistant,
        string? reasoningField)
    {
        var output = new JsonObject { ["role"] = "assistant" };
        var text = string.Concat(assistant.Content.OfType<TextContent>()
            .Where(block => block.Text.Trim().Length > 0)
            .Select(block => block.Text));
        if (text.Length > 0) output["content"] = text;

        // Pi's openai-completions replay emits one reasoning field per assistant message, not one
        // JSON object per content block.
        var thinking = assistant.Content.OfType<ThinkingContent>().Where(block => block.Thinking.Trim().Length > 0).ToList();
        if (thinking.Count > 0)
        {
            var field = NormalizeReasoningField(model, thinking[0].ThinkingSignature);
            if (field is "reasoning_content" or "reasoning" or "reasoning_text")
            {
                output[field] = string.Join("\n", thinking.Select(block => block.Thinking));
            }
        }
        else if (reasoningField is not null)
        {
            // DeepSeek-style thinking mode rejects dispatching assistant messages without the
            // reasoning companion, but an intentional empty string satisfies the protocol.
            output[reasoningField] = string.Empty;
        }

        // Arguments are serialized back to a JSON string because the wire format carries them as
        // text.
        var toolCalls = assistant.Content.OfType<ToolCallContent>().ToList();
        if (toolCalls.Count > 0)
        {
            var wireCalls = new JsonArray();
            foreach (var call in toolCalls)
            {
                wireCalls.Add(new JsonObject
                {
                    ["id"] = call.Id,
                    ["type"] = "function",
                    ["function"] = new JsonObject
                    {
                        ["name"] = call.Name,
                        ["arguments"] = JsonSerializer.Serialize(call.Arguments, MiniAgentJson.Options)
                    }
                });
            }
            output["tool_calls"] = wireCalls;
        }

        // A message with neither content nor tool calls is left out entirely, even when it carried
        // reasoning.
        if (output.ContainsKey("content") || output.ContainsKey("tool_calls")) result.Add(output);
    }

    /// <summary>
    /// Consumes consecutive tool results from start, one tool message each, keeping only text
    /// blocks joined by newlines. A placeholder is used when there is no text, so content is never
    /// empty. Example: results at 3, 4 and 5 end with offset 6 and return 5.
    /// </summary>
    private static int ConvertToolResults(JsonArray result, IReadOnlyList<AgentMessage> messages, int start)
    {
        var offset = start;
        while (offset < messages.Count && messages[offset] is ToolResultMessage toolResult)
        {
            var text = string.Join("\n", toolResult.Content.OfType<TextContent>().Select(block => block.Text));
            result.Add(new JsonObject
            {
                ["role"] = "tool",
                ["content"] = text.Length > 0 ? text : "(no tool output)",
                ["tool_call_id"] = toolResult.ToolCallId
            });
            offset++;
        }
        return offset - 1;
    }

    /// <summary>
    /// Each tool becomes a function entry, with its parameter schema serialized to a JSON node as
    /// given.
    /// </summary>
    private static JsonArray ConvertTools(IReadOnlyList<ToolDefinition> tools)
    {
        var result = new JsonArray();
        foreach (var tool in tools)
        {
            result.Add(new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["parameters"] = JsonSerializer.SerializeToNode(tool.ParametersSchema)
                }
            });
        }
        return result;
    }

    /// <summary>
    /// Removing first makes a model header replace any value set earlier rather than add a second
    /// one. Entries with empty values are skipped and leave earlier headers intact.
    /// </summary>
    private static void AddModelHeaders(HttpRequestMessage request, ModelDefinition model)
    {
        if (model.Headers is null) return;
        foreach (var (name, value) in model.Headers)
        {
            if (string.IsNullOrEmpty(value)) continue;
            request.Headers.Remove(name);
            request.Headers.TryAddWithoutValidation(name, value);
        }
    }

    /// <summary>
    /// Matches the name in any case and requires a non-empty value, the same entries
    /// AddModelHeaders would actually send.
    /// </summary>
    private static bool HasHeader(Dictionary<string, string>? headers, string name)
    {
        if (headers is null) return false;
        foreach (var (key, value) in headers)
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(value))
                return true;
        return false;
    }

    /// <summary>
    /// Marks the message as failed and returns it, keeping any identity and content already set.
    /// </summary>
    private static AssistantMessage Fail(AssistantMessage output, string errorMessage)
    {
        output.StopReason = StopReason.Error;
        output.ErrorMessage = errorMessage;
        return output;
    }
}
