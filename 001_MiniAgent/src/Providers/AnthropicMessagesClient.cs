/*
 * Streams one assistant turn from an Anthropic-style Messages endpoint over server-sent events and
 * builds an AssistantMessage from it. StreamAsync checks the model's configuration, builds the
 * JSON body (converted history, tools, thinking settings and cache markers), posts it and passes
 * the response stream to ReadStream. ReadStream sends each event to handlers that share two
 * dictionaries: one maps the stream's block index to a position in output.Content, the other holds
 * per-block text buffers. Deltas build up in those buffers and raise events, and block stops copy
 * the buffers into the content. Failures and cancellation come back as StopReason and ErrorMessage
 * on the returned message.
 */
using MiniAgent.Core;
using MiniAgent.Types;

namespace MiniAgent.Providers;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Client for the Messages streaming API; an instance holds only the HTTP client and an optional
/// User-Agent, and each StreamAsync call keeps its parse state in locals.
/// </summary>
public class AnthropicMessagesClient : IModelClient {
    public const string ApiName = "anthropic-messages";
    private const string AnthropicVersion = "2023-06-01";
    /// <summary>
    /// Lower bound for the thinking budget and the number of tokens kept free for the visible
    /// answer when thinking is enabled.
    /// </summary>
    private const int MinAnswerTokens = 1024;
    private static readonly JsonSerializerOptions RequestOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Events with any other name are skipped by ReadStream; "error" is checked before this filter,
    /// so it is never skipped.
    /// </summary>
    private static readonly HashSet<string> HandledEvents = ["message_start", "message_delta", "message_stop",
        "content_block_start", "content_block_delta", "content_block_stop"];

    private readonly HttpClient http;
    private readonly string? userAgent;
    /// <summary>
    /// The handler is not disposed with this client (disposeHandler is false), and a null handler
    /// is replaced by a new HttpClientHandler. The infinite timeout means a long stream is stopped
    /// only by the caller's cancellation token.
    /// </summary>
    public AnthropicMessagesClient(HttpMessageHandler handler, string? userAgent = null) { http = new HttpClient(handler ?? new HttpClientHandler(), false) { Timeout = System.Threading.Timeout.InfiniteTimeSpan }; this.userAgent = userAgent; }

    public async Task<AssistantMessage> StreamAsync(ModelDefinition model, string? systemPrompt,
        IReadOnlyList<AgentMessage> messages, IReadOnlyList<ToolDefinition> tools, ThinkingContext thinking, Func<AssistantMessageEvent, Task> onEvent,
        CancellationToken cancellationToken, bool cacheConversation = true, SessionIdentityHeader? sessionHeader = null) {
        // Created before the try, so every return path, including configuration and HTTP failures,
        // yields a message that carries the model identity and a start timestamp.
        var output = new AssistantMessage { Api = model.Api, Provider = model.Provider, Model = model.Id, Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds() };
        try {
            string? configurationError = CheckConfiguration(model);
            if (configurationError is not null) return Fail(output, configurationError);
            using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl(model));
            request.Headers.TryAddWithoutValidation("x-api-key", model.ApiKey);
            request.Headers.TryAddWithoutValidation("anthropic-version", AnthropicVersion);
            if (!string.IsNullOrEmpty(userAgent)) request.Headers.TryAddWithoutValidation("User-Agent", userAgent!);
            if (sessionHeader is not null) request.Headers.TryAddWithoutValidation(sessionHeader.Name, sessionHeader.Value);
            // Runs after the fixed headers because AddModelHeaders removes any header with the
            // same name first, so model-level headers override x-api-key, anthropic-version,
            // User-Agent and the session header.
            AddModelHeaders(request, model);
            request.Content = new StringContent(BuildRequestBody(model, systemPrompt, messages, tools, thinking, cacheConversation).ToJsonString(RequestOptions), Encoding.UTF8, "application/json");
            // ResponseHeadersRead returns once the headers arrive, so the event body can be read
            // as it streams and is not buffered whole.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // On a non-success status the whole body is read as text and formatted into the error
            // message; no events are emitted.
            if (!response.IsSuccessStatusCode) {
                string bodyText = await response.Content.ReadAsStringAsync(cancellationToken);
                return Fail(output, ProviderErrors.FormatHttpError((int)response.StatusCode, bodyText));
            }
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await ReadStream(model, output, stream, onEvent, cancellationToken);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            output.StopReason = StopReason.Aborted;
            output.ErrorMessage = "Request was aborted";
            UsageFallback.EstimateMissingOutput(model, output);
            return output;
        } catch (Exception error) { return Fail(output, ProviderErrors.FormatException(error)); }
    }

    /// <summary>
    /// Per-block buffers, keyed by wire index in ReadStream. Text serves text blocks, Thinking and
    /// Signature serve thinking blocks, and Json collects partial tool-call input.
    /// </summary>
    private sealed class StreamedBlock {
        public StringBuilder Text { get; } = new();
        public StringBuilder Thinking { get; } = new();
        public StringBuilder Signature { get; } = new();
        public StringBuilder Json { get; } = new();
    }

    /// <summary>
    /// Consumes the event stream until it ends, then checks that it was complete. Exceptions from
    /// here reach StreamAsync, which turns them into an Error result.
    /// </summary>
    private async Task<AssistantMessage> ReadStream(ModelDefinition model, AssistantMessage output, Stream stream,
        Func<AssistantMessageEvent, Task> onEvent, CancellationToken cancellationToken) {
        // Wire indices and content positions can differ because blocks of unknown type are never
        // added to Content. For example, if wire block 0 has an unknown type and wire block 1 is
        // text, the text lands at content index 0 and the map holds 1 -> 0.
        var wireToContent = new Dictionary<int, int>();
        var blocks = new Dictionary<int, StreamedBlock>();
        bool sawMessageStart = false, sawMessageStop = false;
        try {
            await foreach (SseEvent sse in SseParser.ReadAllAsync(stream, cancellationToken)) {
                // A stream-level error event aborts the read by throwing; its data text, or a
                // default, becomes the error message.
                if (sse.Event == "error") throw new InvalidOperationException(sse.Data ?? "Anthropic stream error");
                // Events without data are skipped along with unhandled event names.
                if (!HandledEvents.Contains(sse.Event ?? string.Empty) || string.IsNullOrEmpty(sse.Data)) continue;
                JsonDocument document;
                try { document = JsonDocument.Parse(sse.Data!); }
                catch (JsonException error) { throw new InvalidOperationException($"Could not parse Anthropic SSE event {sse.Event}: {error.Message}; data={sse.Data}"); }
                using (document) {
                    JsonElement root = document.RootElement;
                    switch (sse.Event) {
                        case "message_start": sawMessageStart = true; ApplyMessageStart(model, output, root); break;
                        case "content_block_start": await ApplyBlockStart(output, root, wireToContent, blocks, onEvent); break;
                        case "content_block_delta": await ApplyBlockDelta(output, root, wireToContent, blocks, onEvent); break;
                        case "content_block_stop": await ApplyBlockStop(output, root, wireToContent, blocks, onEvent); break;
                        case "message_delta": ApplyMessageDelta(model, output, root); break;
                        case "message_stop": sawMessageStop = true; break;
                    }
                }
            }
        } finally { MaterializeBlocks(output, wireToContent, blocks); }
        // Fills in an output count when the stream gave none; this runs before the cancellation
        // check, so aborted results get it too.
        UsageFallback.EstimateMissingOutput(model, output);
        // With the caller's token cancelled, the partial message is returned as Aborted and the
        // completeness checks below are skipped.
        if (cancellationToken.IsCancellationRequested) {
            output.StopReason = StopReason.Aborted;
            output.ErrorMessage = "Request was aborted";
            return output;
        }
        // A stream that began a message but never closed it is treated as truncated. A stream with
        // no message_start passes this check and is judged only by the stop-reason check below.
        if (sawMessageStart && !sawMessageStop) throw new InvalidOperationException("Anthropic stream ended before message_stop");
        // Fails when no message_delta set a stop reason and StopReason is still Pending.
        if (output.StopReason == StopReason.Pending) throw new InvalidOperationException("Anthropic stream ended without a stop reason");
        return output;
    }

    /// <summary>
    /// Reads the id, model and initial usage from message_start. Usage fields missing here are set
    /// to 0; message_delta later overwrites only the fields it contains.
    /// </summary>
    private static void ApplyMessageStart(ModelDefinition model, AssistantMessage output, JsonElement root) {
        if (!root.TryGetProperty("message", out JsonElement message) || message.ValueKind != JsonValueKind.Object) return;
        if (JsonValues.GetString(message, "id") is { Length: > 0 } id) output.ResponseId = id;
        if (JsonValues.GetString(message, "model") is { Length: > 0 } responseModel) output.Model = responseModel;
        if (message.TryGetProperty("usage", out JsonElement usage)) {
            output.Usage.Input = JsonValues.GetInt64(usage, "input_tokens") ?? 0;
            output.Usage.Output = JsonValues.GetInt64(usage, "output_tokens") ?? 0;
            output.Usage.CacheRead = JsonValues.GetInt64(usage, "cache_read_input_tokens") ?? 0;
            output.Usage.CacheWrite = JsonValues.GetInt64(usage, "cache_creation_input_tokens") ?? 0;
            long? oneHour = null;
            if (usage.TryGetProperty("cache_creation", out JsonElement cacheCreation) && cacheCreation.ValueKind == JsonValueKind.Object)
                oneHour = JsonValues.GetInt64(cacheCreation, "ephemeral_1h_input_tokens");
            output.Usage.CacheWrite1h = oneHour ?? 0;
        }
        // Recomputes the total and the cost from the counts just read.
        RefreshUsage(model, output.Usage);
    }

    private static async Task ApplyBlockStart(AssistantMessage output, JsonElement root, Dictionary<int, int> wireToContent,
        Dictionary<int, StreamedBlock> blocks, Func<AssistantMessageEvent, Task> onEvent) {
        // A missing index becomes -1, so the block is ignored.
        int wireIndex = JsonValues.GetInt32(root, "index") ?? -1;
        if (wireIndex < 0 || !root.TryGetProperty("content_block", out JsonElement block) || block.ValueKind != JsonValueKind.Object) return;
        // The buffer and the content entry both start from the block's initial text; at block stop
        // the buffer is copied back over the content.
        var streamed = new StreamedBlock();
        switch (JsonValues.GetString(block, "type")) {
            case "text":
                streamed.Text.Append(JsonValues.GetString(block, "text") ?? string.Empty);
                output.Content.Add(new TextContent(JsonValues.GetString(block, "text") ?? string.Empty));
                break;
            case "thinking":
                streamed.Thinking.Append(JsonValues.GetString(block, "thinking") ?? string.Empty);
                streamed.Signature.Append(JsonValues.GetString(block, "signature") ?? string.Empty);
                output.Content.Add(new ThinkingContent(JsonValues.GetString(block, "thinking") ?? string.Empty) { ThinkingSignature = JsonValues.GetString(block, "signature") ?? string.Empty });
                break;
            // A redacted block keeps its opaque data as the signature and is flagged Redacted, so
            // AppendThinkingBlock can send it back unchanged as redacted_thinking on a later turn.
            case "redacted_thinking":
                streamed.Thinking.Append("[Reasoning redacted]");
                streamed.Signature.Append(JsonValues.GetString(block, "data") ?? string.Empty);
                output.Content.Add(new ThinkingContent("[Reasoning redacted]") { ThinkingSignature = JsonValues.GetString(block, "data"), Redacted = true });
                break;
            case "tool_use":
                var toolCall = new ToolCallContent(JsonValues.GetString(block, "id") ?? string.Empty, JsonValues.GetString(block, "name") ?? string.Empty);
                // These initial arguments are replaced at content_block_stop by whatever
                // JsonValues.ParseObject returns for the streamed partial JSON.
                if (block.TryGetProperty("input", out JsonElement input) && input.ValueKind == JsonValueKind.Object)
                    toolCall.Arguments = JsonSerializer.Deserialize<Dictionary<string, object?>>(input, MiniAgentJson.Options) ?? new();
                output.Content.Add(toolCall);
                break;
            // Unknown block types return before the index is mapped, so later deltas and the stop
            // for that index find no entry and are ignored.
            default: return;
        }
        // If a wire index starts twice, the later block replaces the earlier one in both maps, and
        // the earlier content entry stops receiving updates.
        blocks[wireIndex] = streamed;
        wireToContent[wireIndex] = output.Content.Count - 1;
        int contentIndex = output.Content.Count - 1;
        // The start event is chosen by the kind of content just added, with its position in
        // Content as the index.
        switch (output.Content[contentIndex]) {
            case TextContent: await EventSink.EmitAsync(onEvent, new TextStartEvent { ContentIndex = contentIndex }); break;
            case ThinkingContent: await EventSink.EmitAsync(onEvent, new ThinkingStartEvent { ContentIndex = contentIndex }); break;
            case ToolCallContent tool: await EventSink.EmitAsync(onEvent, new ToolCallStartEvent { ContentIndex = contentIndex, Id = tool.Id, ToolName = tool.Name }); break;
        }
    }

    private static async Task ApplyBlockDelta(AssistantMessage output, JsonElement root, Dictionary<int, int> wireToContent,
        Dictionary<int, StreamedBlock> blocks, Func<AssistantMessageEvent, Task> onEvent) {
        int wireIndex = JsonValues.GetInt32(root, "index") ?? -1;
        // Deltas for unknown or skipped indices, or without a delta object, are dropped.
        if (wireIndex < 0 || !wireToContent.TryGetValue(wireIndex, out int contentIndex) || !root.TryGetProperty("delta", out JsonElement delta)) return;
        AgentContent content = output.Content[contentIndex];
        // A delta is applied only when its type matches the kind of content at that index; a
        // mismatched delta is ignored without error.
        switch (JsonValues.GetString(delta, "type")) {
            case "text_delta":
                if (content is TextContent text) { string textDelta = JsonValues.GetString(delta, "text") ?? string.Empty; blocks[wireIndex].Text.Append(textDelta); await EventSink.EmitAsync(onEvent, new TextDeltaEvent { ContentIndex = contentIndex, Delta = textDelta }); }
                break;
            case "thinking_delta":
                if (content is ThinkingContent thinking) { string thinkingDelta = JsonValues.GetString(delta, "thinking") ?? string.Empty; blocks[wireIndex].Thinking.Append(thinkingDelta); await EventSink.EmitAsync(onEvent, new ThinkingDeltaEvent { ContentIndex = contentIndex, Delta = thinkingDelta }); }
                break;
            case "input_json_delta":
                if (content is ToolCallContent) { string jsonDelta = JsonValues.GetString(delta, "partial_json") ?? string.Empty; blocks[wireIndex].Json.Append(jsonDelta); await EventSink.EmitAsync(onEvent, new ToolCallDeltaEvent { ContentIndex = contentIndex, Delta = jsonDelta }); }
                break;
            // Signature pieces are only buffered; no event is raised for them.
            case "signature_delta":
                if (content is ThinkingContent) blocks[wireIndex].Signature.Append(JsonValues.GetString(delta, "signature") ?? string.Empty);
                break;
        }
    }

    /// <summary>
    /// Finalises one block: copies its buffer into the content entry and emits the matching end
    /// event carrying the final value.
    /// </summary>
    private static async Task ApplyBlockStop(AssistantMessage output, JsonElement root, Dictionary<int, int> wireToContent,
        Dictionary<int, StreamedBlock> blocks, Func<AssistantMessageEvent, Task> onEvent) {
        int wireIndex = JsonValues.GetInt32(root, "index") ?? -1;
        if (wireIndex < 0 || !wireToContent.TryGetValue(wireIndex, out int contentIndex)) return;
        blocks.TryGetValue(wireIndex, out StreamedBlock? streamed);
        switch (output.Content[contentIndex]) {
            case TextContent text:
                text.Text = streamed?.Text.ToString() ?? text.Text;
                await EventSink.EmitAsync(onEvent, new TextEndEvent { ContentIndex = contentIndex, Content = text.Text });
                break;
            case ThinkingContent thinking:
                // The signature is overwritten only when something was buffered, so a block that
                // streamed no signature keeps the one it has.
                if (streamed is not null) { thinking.Thinking = streamed.Thinking.ToString(); if (streamed.Signature.Length > 0) thinking.ThinkingSignature = streamed.Signature.ToString(); }
                await EventSink.EmitAsync(onEvent, new ThinkingEndEvent { ContentIndex = contentIndex, Content = thinking.Thinking });
                break;
            case ToolCallContent toolCall:
                // Replaces the arguments with the parsed buffered JSON; when no buffer exists for
                // the index, null is passed to ParseObject.
                toolCall.Arguments = JsonValues.ParseObject(streamed?.Json.ToString());
                await EventSink.EmitAsync(onEvent, new ToolCallEndEvent { ContentIndex = contentIndex, ToolCall = toolCall });
                break;
        }
    }

    /// <summary>
    /// Called from ReadStream's finally for every mapped block, including blocks that never
    /// received a stop. It copies only text and thinking, so a tool call whose stop never arrived
    /// keeps its arguments from content_block_start.
    /// </summary>
    private static void MaterializeBlocks(AssistantMessage output, Dictionary<int, int> wireToContent, Dictionary<int, StreamedBlock> blocks) {
        foreach (var (wireIndex, contentIndex) in wireToContent) {
            if (!blocks.TryGetValue(wireIndex, out StreamedBlock? streamed)) continue;
            switch (output.Content[contentIndex]) {
                case TextContent text: text.Text = streamed.Text.ToString(); break;
                case ThinkingContent thinking:
                    thinking.Thinking = streamed.Thinking.ToString();
                    if (streamed.Signature.Length > 0) thinking.ThinkingSignature = streamed.Signature.ToString();
                    break;
            }
        }
    }

    /// <summary>
    /// Only fields present in the event overwrite usage, unlike message_start, which resets missing
    /// fields to 0.
    /// </summary>
    private static void ApplyMessageDelta(ModelDefinition model, AssistantMessage output, JsonElement root) {
        if (root.TryGetProperty("delta", out JsonElement delta)) {
            // The raw reason is stored before mapping, so it is kept even when MapStopReason
            // throws for an unknown value.
            if (JsonValues.GetString(delta, "stop_reason") is { } reason) { output.RawStopReason = reason; MapStopReason(output, reason, delta); }
        }
        if (root.TryGetProperty("usage", out JsonElement usage)) {
            if (JsonValues.GetInt64(usage, "input_tokens") is { } input) output.Usage.Input = input;
            if (JsonValues.GetInt64(usage, "output_tokens") is { } outputTokens) output.Usage.Output = outputTokens;
            if (JsonValues.GetInt64(usage, "cache_read_input_tokens") is { } cacheRead) output.Usage.CacheRead = cacheRead;
            if (JsonValues.GetInt64(usage, "cache_creation_input_tokens") is { } cacheWrite) output.Usage.CacheWrite = cacheWrite;
            // Reasoning tokens are taken only from a nested output_tokens_details object.
            if (usage.TryGetProperty("output_tokens_details", out JsonElement details) && details.ValueKind == JsonValueKind.Object
                && JsonValues.GetInt64(details, "thinking_tokens") is { } thinking) output.Usage.Reasoning = thinking;
        }
        RefreshUsage(model, output.Usage);
    }

    /// <summary>
    /// pause_turn and stop_sequence count as a normal stop. A refusal or sensitive stop becomes an
    /// Error result, and any other value throws, which StreamAsync reports as a failure.
    /// </summary>
    private static void MapStopReason(AssistantMessage output, string reason, JsonElement delta) {
        switch (reason) {
            case "end_turn": case "pause_turn": case "stop_sequence": output.StopReason = StopReason.Stop; break;
            case "max_tokens": output.StopReason = StopReason.Length; break;
            case "tool_use": output.StopReason = StopReason.ToolUse; break;
            case "refusal":
                output.StopReason = StopReason.Error;
                // Uses stop_details.explanation when present, otherwise a fixed refusal message.
                output.ErrorMessage = delta.TryGetProperty("stop_details", out JsonElement details) ? JsonValues.GetString(details, "explanation") ?? "The model refused to complete the request" : "The model refused to complete the request";
                break;
            case "sensitive": output.StopReason = StopReason.Error; output.ErrorMessage = "Provider stopped with: sensitive"; break;
            default: throw new InvalidOperationException("Unhandled stop reason: " + reason);
        }
    }

    /// <summary>
    /// Returns null when the request can be sent. Credentials may come from ApiKey or from a
    /// non-empty authorization or x-api-key model header, matched case-insensitively.
    /// </summary>
    private static string? CheckConfiguration(ModelDefinition model) {
        if (string.IsNullOrEmpty(model.BaseUrl)) return "No baseUrl for provider: " + model.Provider;
        if (!string.IsNullOrEmpty(model.ApiKey)) return null;
        if (HasHeader(model.Headers, "authorization") || HasHeader(model.Headers, "x-api-key")) return null;
        return "No API key for provider: " + model.Provider;
    }

    /// <summary>
    /// Trailing slashes are trimmed so "base/" and "base" both give "base/v1/messages";
    /// CheckConfiguration has already rejected an empty BaseUrl.
    /// </summary>
    private static string BuildUrl(ModelDefinition model) => model.BaseUrl!.TrimEnd('/') + "/v1/messages";

    private static JsonNode BuildRequestBody(ModelDefinition model, string? systemPrompt, IReadOnlyList<AgentMessage> messages,
        IReadOnlyList<ToolDefinition> tools, ThinkingContext thinking, bool cacheConversation) {
        int maxTokens = model.MaxTokens;
        JsonArray wireMessages = ConvertMessages(messages);
        // Marks the last block of the converted history; the system prompt and the last tool get
        // their own markers below.
        if (cacheConversation) StampTrailingCacheBreakpoint(wireMessages);
        var body = new JsonObject { ["model"] = model.Id, ["messages"] = wireMessages, ["stream"] = true };
        // The system prompt is sent as a single text block carrying its own cache marker.
        if (!string.IsNullOrEmpty(systemPrompt)) body["system"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = systemPrompt, ["cache_control"] = new JsonObject { ["type"] = "ephemeral" } });
        if (tools.Count > 0) body["tools"] = ConvertTools(tools);
        if (model.Reasoning && thinking.Level != ModelThinkingLevel.Off) {
            // The budget is at least MinAnswerTokens and at most MaxTokens - MinAnswerTokens. For
            // example, with MaxTokens 8192 and BudgetTokens 16000, it is clamped to 7168 and
            // max_tokens stays 8192. With MaxTokens 1500 and budget 500, the budget becomes 1024
            // and max_tokens is raised to 2048.
            int budget = Math.Clamp(Math.Max(MinAnswerTokens, thinking.BudgetTokens), MinAnswerTokens, Math.Max(MinAnswerTokens, maxTokens - MinAnswerTokens));
            maxTokens = Math.Max(maxTokens, budget + MinAnswerTokens);
            body["thinking"] = new JsonObject { ["type"] = "enabled", ["budget_tokens"] = budget };
        } else if (model.Reasoning) {
            body["thinking"] = new JsonObject { ["type"] = "disabled" };
        }
        body["max_tokens"] = maxTokens;
        return body;
    }

    /// <summary>
    /// Message kinds other than user, assistant and tool result are dropped. A run of tool results
    /// is consumed in one call, and the returned index is that of the run's last message, so the
    /// loop's i++ moves past it.
    /// </summary>
    private static JsonArray ConvertMessages(IReadOnlyList<AgentMessage> messages) {
        JsonArray result = [];
        for (int i = 0; i < messages.Count; i++) {
            switch (messages[i]) {
                case UserMessage user: ConvertUserMessage(result, user); break;
                case AssistantMessage assistant: ConvertAssistantMessage(result, assistant); break;
                case ToolResultMessage: i = ConvertToolResults(result, messages, i); break;
            }
        }
        return result;
    }

    /// <summary>
    /// Marks the last content block of the last message with cache_control so the conversation
    /// prefix is loaded from cache on the next turn.
    /// </summary>
    private static void StampTrailingCacheBreakpoint(JsonArray messages) {
        // An empty history gets no marker. String content is turned into a one-block array because
        // only a block can carry cache_control; an empty block array is left unmarked.
        if (messages.Count == 0) return;
        JsonNode? finalMessage = messages[messages.Count - 1];
        JsonNode? content = finalMessage!["content"];
        if (content is JsonArray blocks) {
            JsonNode? finalBlock = blocks.Count > 0 ? blocks[blocks.Count - 1] : null;
            if (finalBlock is not null) finalBlock["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
        } else if (content is JsonValue textValue && textValue.TryGetValue<string>(out var text)) {
            finalMessage!["content"] = new JsonArray(new JsonObject {
                ["type"] = "text",
                ["text"] = text,
                ["cache_control"] = new JsonObject { ["type"] = "ephemeral" },
            });
        }
    }

    private static void ConvertUserMessage(JsonArray result, UserMessage user) {
        // Whitespace-only string content is dropped. From a content list only non-blank
        // TextContent is kept, and a user message left with no blocks is omitted entirely.
        if (user.Content is string text) { if (text.Trim().Length > 0) result.Add(new JsonObject { ["role"] = "user", ["content"] = text }); return; }
        if (user.Content is not IEnumerable<AgentContent> contents) return;
        var blocks = new JsonArray();
        foreach (var block in contents.OfType<TextContent>()) if (!string.IsNullOrWhiteSpace(block.Text)) blocks.Add(new JsonObject { ["type"] = "text", ["text"] = block.Text });
        if (blocks.Count > 0) result.Add(new JsonObject { ["role"] = "user", ["content"] = blocks });
    }

    /// <summary>
    /// Blank text blocks are dropped, and an assistant message left with no blocks is omitted.
    /// </summary>
    private static void ConvertAssistantMessage(JsonArray result, AssistantMessage assistant) {
        var blocks = new JsonArray();
        foreach (AgentContent content in assistant.Content) {
            switch (content) {
                case TextContent text when text.Text.Trim().Length > 0: blocks.Add(new JsonObject { ["type"] = "text", ["text"] = text.Text }); break;
                case ThinkingContent thinking: AppendThinkingBlock(blocks, thinking); break;
                case ToolCallContent toolCall: blocks.Add(new JsonObject { ["type"] = "tool_use", ["id"] = toolCall.Id, ["name"] = toolCall.Name, ["input"] = JsonSerializer.SerializeToNode(toolCall.Arguments, MiniAgentJson.Options) }); break;
            }
        }
        if (blocks.Count > 0) result.Add(new JsonObject { ["role"] = "assistant", ["content"] = blocks });
    }

    /// <summary>
    /// A redacted block goes back as redacted_thinking with its signature as data. Thinking without
    /// a signature is sent as plain text, and blank, unsigned thinking is dropped.
    /// </summary>
    private static void AppendThinkingBlock(JsonArray blocks, ThinkingContent thinking) {
        string? signature = thinking.ThinkingSignature;
        bool hasSignature = !string.IsNullOrEmpty(signature?.Trim());
        if (thinking.Redacted == true) { blocks.Add(new JsonObject { ["type"] = "redacted_thinking", ["data"] = signature ?? string.Empty }); return; }
        if (thinking.Thinking.Trim().Length == 0 && !hasSignature) return;
        if (!hasSignature) blocks.Add(new JsonObject { ["type"] = "text", ["text"] = thinking.Thinking }); else blocks.Add(new JsonObject { ["type"] = "thinking", ["thinking"] = thinking.Thinking, ["signature"] = signature });
    }

    /// <summary>
    /// Groups consecutive tool results into one user message. For example, with messages [A, T1,
    /// T2, U] and start 1, it adds one message with two tool_result blocks and returns 2. Each
    /// result's text blocks are joined with newlines, and other content kinds are dropped.
    /// </summary>
    private static int ConvertToolResults(JsonArray result, IReadOnlyList<AgentMessage> messages, int start) {
        var blocks = new JsonArray();
        int i = start;
        while (i < messages.Count && messages[i] is ToolResultMessage toolMessage) {
            blocks.Add(new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = toolMessage.ToolCallId, ["content"] = string.Join("\n", toolMessage.Content.OfType<TextContent>().Select(block => block.Text)), ["is_error"] = toolMessage.IsError });
            i++;
        }
        result.Add(new JsonObject { ["role"] = "user", ["content"] = blocks });
        return i - 1;
    }

    private static JsonArray ConvertTools(IReadOnlyList<ToolDefinition> tools) {
        var result = new JsonArray();
        for (int i = 0; i < tools.Count; i++) {
            // Schemas are serialized with default options, not MiniAgentJson.Options.
            var value = new JsonObject { ["name"] = tools[i].Name, ["description"] = tools[i].Description, ["input_schema"] = JsonSerializer.SerializeToNode(tools[i].ParametersSchema, (JsonSerializerOptions?)null) };
            // Only the last tool carries the cache marker.
            if (i == tools.Count - 1) value["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
            result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// Empty values are skipped, so they cannot blank out a fixed header; a non-empty value
    /// replaces any existing header with that name.
    /// </summary>
    private static void AddModelHeaders(HttpRequestMessage request, ModelDefinition model) {
        if (model.Headers is null) return;
        foreach (var (name, value) in model.Headers)
            if (!string.IsNullOrEmpty(value)) { request.Headers.Remove(name); request.Headers.TryAddWithoutValidation(name, value); }
    }

    /// <summary>
    /// Counts a header only when its name matches case-insensitively and its value is non-empty.
    /// </summary>
    private static bool HasHeader(Dictionary<string, string>? headers, string name) {
        if (headers is null) return false;
        foreach (var (headerName, value) in headers) if (string.Equals(headerName, name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(value)) return true;
        return false;
    }

    /// <summary>
    /// The total is the sum of the input, output, cache-read and cache-write counts; Reasoning and
    /// CacheWrite1h are not added. The cost is then recalculated from the model's pricing.
    /// </summary>
    private static void RefreshUsage(ModelDefinition model, Usage usage) { usage.TotalTokens = usage.Input + usage.Output + usage.CacheRead + usage.CacheWrite; CostCalculator.Calculate(model.Cost, usage); }
    /// <summary>
    /// Marks the given message as an error and returns the same instance, so earlier fields such as
    /// the timestamp are kept.
    /// </summary>
    private static AssistantMessage Fail(AssistantMessage output, string errorMessage) { output.StopReason = StopReason.Error; output.ErrorMessage = errorMessage; return output; }
}
