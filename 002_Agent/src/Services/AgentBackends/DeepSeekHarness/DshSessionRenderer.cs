using System.Text.Json;
using Agent.Data;
using Microsoft.Extensions.Logging;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Turns the wire-level <c>session/event</c> notifications DeepSeek Harness streams
/// into the persisted chat transcript as `ChatMessage` rows.
///
/// One instance per chat turn. State: the assistant message currently being
/// accumulated from chunk events (so the UI shows one streaming bubble even if
/// the provider emits multiple `assistant/chunk` deltas before the terminal
/// `assistant/message`).
/// </summary>
public class DshSessionRenderer
{
    /// <summary>
    /// Appended after a blank line to the pending assistant text, or sent as its own row when none
    /// is pending.
    /// </summary>
    private const string TruncationNote = "The model reached its output token limit; the response above may be truncated.";

    private readonly int _chatId;
    private readonly ChatService _chatService;
    private readonly ILogger _logger;
    private readonly Action<ChatMessage>? _onMessage;
    private readonly Action? _onAskUserQuestion;

    /// <summary>
    /// Null between assistant segments; a tool call or terminal message flushes it, and the next
    /// chunk starts a new row.
    /// </summary>
    private ChatMessage? _currentAssistant;
    /// <summary>
    /// Always the same object as _currentAssistant.Content while a segment is open; the two are set
    /// and cleared together.
    /// </summary>
    private AssistantMessageContent? _assistantContent;
    /// <summary>
    /// Tool-call id → tool name from the most recent tool/call, so a tool/result row
    /// (which carries only the id) can show which tool produced it.
    /// </summary>
    private readonly Dictionary<string, string> _toolNamesByCallId = new();
    /// <summary>
    /// Wall-clock start of the current assistant step, used to compute the
    /// per-step processing time stamped onto each persisted assistant row.
    /// </summary>
    private DateTime _segmentStartTime = default;
    /// <summary>
    /// Snapshot of the most recent emitted TodoWrite's input (serialized as
    /// a JSON string). Used to suppress a duplicate TodoWrite block with
    /// identical content.
    /// </summary>
    private string? _lastTodoWriteSnapshot;

    /// <summary>
    /// While true, <see cref="AppendStreamDelta"/> ignores incoming text and
    /// reasoning chunks.
    /// </summary>
    public bool DropFurtherChunks { get; set; }

    /// <summary>
    /// DeepSeek Harness session id, stamped onto each chat row this renderer creates.
    /// </summary>
    public string? SessionId { get; set; }

    public DshSessionRenderer(
        int chatId,
        ChatService chatService,
        ILogger logger,
        Action<ChatMessage>? onMessage = null,
        Action? onAskUserQuestion = null)
    {
        _chatId = chatId;
        _chatService = chatService;
        _logger = logger;
        _onMessage = onMessage;
        _onAskUserQuestion = onAskUserQuestion;
    }

    /// <summary>
    /// Reset accumulation state. Called by the backend at the start of each turn
    /// so a stale `_currentAssistant` from a previous turn can't leak in.
    /// </summary>
    public void BeginTurn()
    {
        _currentAssistant = null;
        _assistantContent = null;
        _toolNamesByCallId.Clear();
        _lastTodoWriteSnapshot = null;
        _segmentStartTime = DateTime.UtcNow;
    }

    /// <summary>
    /// The final assistant text accumulated during this turn, taken when the
    /// terminal assistant/message event is handled.
    /// </summary>
    public string? FinalAssistantText { get; private set; }

    /// <summary>
    /// Handle a new-shape DSH stream event. Each `Type` maps to a chat-row
    /// emission strategy.
    /// </summary>
    public void HandleEvent(DshSessionEvent sessionEvent)
    {
        // Unknown event types are ignored without logging.
        switch (sessionEvent.Type)
        {
            case "assistant/chunk":
                HandleChunk(sessionEvent.Data);
                return;
            case "assistant/message":
                HandleAssistantMessage(sessionEvent.Data, sessionEvent.Raw);
                return;
            case "tool/call":
                HandleToolCall(sessionEvent.Data, sessionEvent.Raw);
                return;
            case "tool/result":
                HandleToolResult(sessionEvent.Data, sessionEvent.Raw);
                return;
            case "todo/write":
                HandleTodoWrite(sessionEvent.Data, sessionEvent.Raw);
                return;
        }
    }

    /// <summary>
    /// Called when the underlying streaming generator completes. Flushes any
    /// in-flight assistant content into the final chat row.
    /// </summary>
    public void FlushPending()
    {
        FlushAssistant();
    }

    /// <summary>
    /// Called when the reply hit its output-token limit. Appends a note saying
    /// the response may be truncated to the pending assistant content. When no
    /// pending assistant exists, emits a fresh standalone assistant row so the
    /// note still reaches the chat panel. Must run BEFORE
    /// <see cref="FlushPending"/> flushes the current message.
    /// </summary>
    public void AppendMaxTokensNote()
    {
        if (_currentAssistant != null && _assistantContent != null)
        {
            // TrimStart drops the leading blank lines when the pending text is empty, so the note
            // alone starts at the left margin.
            _assistantContent.Content = (_assistantContent.Content + "\n\n" + TruncationNote).TrimStart();
            // Content is re-assigned so the row carries the updated object; the note is persisted
            // only when FlushPending runs UpdateMessage.
            _currentAssistant.Content = _assistantContent;
        }
        else
        {
            // No assistant is pending, so the note becomes its own "output" row, with a small JSON
            // object as its raw payload.
            var errorMessage = NewAssistant(messageType: "output", raw: JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["note"] = TruncationNote
            }));
            errorMessage.Content = new AssistantMessageContent { Content = TruncationNote };
            SaveMessage(errorMessage);
        }
    }
    /// <summary>
    /// Fallback for cases where the terminal `assistant/message` event didn't
    /// arrive but the response-end envelope still carried final content blocks.
    /// </summary>
    public void EmitFinalBlocks(JsonElement blocks, string raw)
    {
        // A missing or non-array blocks element produces no row.
        if (blocks.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        var text = "";
        foreach (var block in blocks.EnumerateArray())
        {
            // Only "text" blocks are joined, with no separator; reasoning and other block types
            // are skipped.
            var type = block.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
            if (type != "text")
            {
                continue;
            }
            var str = block.TryGetProperty("text", out var sEl) ? sEl.GetString() : null;
            if (string.IsNullOrEmpty(str))
            {
                continue;
            }
            text += str;
        }
        // Nothing is saved when every text block is empty.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        var message = NewAssistant(messageType: "output", raw: raw);
        message.Content = new AssistantMessageContent { Content = text };
        SaveMessage(message);
    }
    /// <summary>
    /// Emit a synthetic error row.
    /// </summary>
    public void EmitError(string text)
    {
        var message = NewAssistant(messageType: "error", raw: JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["error"] = text
        }));
        message.Content = new ErrorContent { Message = text };
        SaveMessage(message);
    }


    private void HandleChunk(JsonElement data)
    {
        // Events without an object "chunk" are dropped.
        if (!data.TryGetProperty("chunk", out var chunk) || chunk.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        var chunkType = chunk.TryGetProperty("type", out var tEl) ? tEl.GetString() : null;
        switch (chunkType)
        {
            case "text-delta":
            {
                var text = chunk.TryGetProperty("text", out var textEl) ? textEl.GetString() : null;
                AppendStreamDelta(text, isThinking: false);
                return;
            }
            case "reasoning-delta":
            {
                var text = chunk.TryGetProperty("text", out var textEl) ? textEl.GetString() : null;
                AppendStreamDelta(text, isThinking: true);
                return;
            }
            case "tool-call-delta":
            case "block-start":
            case "block-end":
            case "usage":
            case "finish":
                // These chunk types are only logged at debug level; usage is read later from the
                // terminal assistant/message.
                _logger.LogDebug("[Chat {ChatId}] dsh chunk {Type} (not rendered)", _chatId, chunkType);
                return;
            default:
                return;
        }
    }

    private void AppendStreamDelta(string? delta, bool isThinking)
    {
        // Empty deltas return before EnsureAssistant, so no empty row is created for them.
        if (string.IsNullOrEmpty(delta) || DropFurtherChunks)
        {
            return;
        }
        // The first delta of a segment saves a blank row at once, so the UI gets one bubble that
        // later deltas fill in.
        EnsureAssistant();
        if (isThinking)
        {
            _assistantContent!.Thinking = (_assistantContent.Thinking ?? "") + delta;
        }
        else
        {
            _assistantContent!.Content = (_assistantContent.Content ?? "") + delta;
        }
        _currentAssistant!.Content = _assistantContent;
    }

    private void HandleAssistantMessage(JsonElement data, string raw)
    {
        // Also creates a row when no chunks came before the terminal message.
        EnsureAssistant();
        var text = "";
        var thinking = "";
        if (data.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object)
        {
            if (message.TryGetProperty("content", out var blocks) && blocks.ValueKind == JsonValueKind.Array)
            {
                foreach (var block in blocks.EnumerateArray())
                {
                    var blockType = block.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
                    var blockText = block.TryGetProperty("text", out var textEl) ? textEl.GetString() : null;
                    // Blocks with no text are skipped, whatever their type.
                    if (string.IsNullOrEmpty(blockText))
                    {
                        continue;
                    }
                    if (blockType == "reasoning")
                    {
                        thinking += blockText;
                    }
                    else if (blockType == "text")
                    {
                        text += blockText;
                    }
                }
            }
        }

        // The terminal text replaces the streamed deltas only when it is non-empty; otherwise the
        // streamed text is kept.
        if (!string.IsNullOrEmpty(text))
        {
            _assistantContent!.Content = text;
        }
        if (!string.IsNullOrEmpty(thinking))
        {
            _assistantContent!.Thinking = thinking;
        }

        if (data.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            AttachUsage(usage);
        }

        // Taken before FlushAssistant, which clears _assistantContent.
        FinalAssistantText = _assistantContent!.Content;
        _currentAssistant!.Raw = raw;
        FlushAssistant();
    }

    /// <summary>
    /// Write a usage frame's per-step token counts onto the in-flight
    /// assistant chat row and persist them.
    /// </summary>
    private void AttachUsage(JsonElement usage)
    {
        // Does nothing when no assistant row is open.
        var pending = _currentAssistant;
        if (pending == null)
        {
            return;
        }
        // A missing or non-numeric count reads as 0. The (int) casts below wrap counts above
        // int.MaxValue.
        var inputTokens = ReadLong(usage, "inputTokens");
        var outputTokens = ReadLong(usage, "outputTokens");
        var cacheRead = ReadLong(usage, "cacheReadTokens");
        var cacheWrite = ReadLong(usage, "cacheWriteTokens");

        pending.InputTokens = (int)inputTokens;
        pending.OutputTokens = (int)outputTokens;
        pending.CacheReadTokens = (int)cacheRead;
        pending.CacheWriteTokens = (int)cacheWrite;

        _assistantContent!.Usage = new UsageInfoContent
        {
            InputTokens = (int)inputTokens,
            OutputTokens = (int)outputTokens,
            CacheWriteTokens = (int)cacheWrite,
            CacheReadTokens = (int)cacheRead
        };
        pending.Content = _assistantContent;

        // Keeps a time already stamped on this row; FlushAssistant keeps the time stamped here.
        if (pending.ProcessingTimeMs == 0)
        {
            if (_segmentStartTime != default)
            {
                pending.ProcessingTimeMs = (int)(DateTime.UtcNow - _segmentStartTime).TotalMilliseconds;
            }
        }
        // Starts timing the next step from here.
        _segmentStartTime = DateTime.UtcNow;

        _chatService.UpdateMessageTokens(pending, _chatId);
        _logger.LogInformation(
            "[Chat {ChatId}] dsh step: {In}in +{CacheR}cr +{CacheW}cw +{Out}out tokens",
            _chatId, inputTokens, cacheRead, cacheWrite, outputTokens);
    }

    private void HandleToolCall(JsonElement data, string raw)
    {
        var name = data.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
        var callId = data.TryGetProperty("callId", out var callIdEl) ? callIdEl.GetString() ?? "" : "";
        var arguments = data.TryGetProperty("arguments", out var argsEl) ? argsEl.GetString() : null;

        // Only calls with both id and name are recorded, so their results can show the tool name.
        if (!string.IsNullOrEmpty(callId) && !string.IsNullOrEmpty(name))
        {
            _toolNamesByCallId[callId] = name;
        }

        // Closes the open text bubble first, so the tool row comes after it in the transcript.
        FlushAssistant();

        var canonicalName = ToolCanonicalizer.NormalizeName(name);
        // Without a call id, the arguments are kept as parsed and not canonicalized.
        var input = !string.IsNullOrEmpty(callId)
            ? ToolCanonicalizer.Normalize(canonicalName, ParseToolArguments(arguments)).Item2
            : ParseToolArguments(arguments);
        var message = NewAssistant(messageType: "toolUse", raw: raw);
        message.Content = new ToolUseContent
        {
            Name = canonicalName,
            ToolUseId = callId,
            Input = input
        };
        SaveMessage(message);

        if (canonicalName == "TodoWrite")
        {
            _lastTodoWriteSnapshot = JsonSerializer.Serialize(input);
        }

        // Notify the owner that the model asked the user a question.
        if (canonicalName == "AskUserQuestion" && callId != "")
        {
            _onAskUserQuestion?.Invoke();
        }
    }

    private void HandleToolResult(JsonElement data, string raw)
    {
        var text = "";
        var isError = false;
        var toolUseId = "";

        if (data.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object)
        {
            if (message.TryGetProperty("content", out var blocks) && blocks.ValueKind == JsonValueKind.Array)
            {
                foreach (var block in blocks.EnumerateArray())
                {
                    // Blocks without a "type" property are still treated as tool results.
                    if (block.TryGetProperty("type", out var typeEl) && typeEl.GetString() != "tool-result")
                    {
                        continue;
                    }
                    // The first tool-call id found wins.
                    if (string.IsNullOrEmpty(toolUseId) && block.TryGetProperty("toolCallId", out var toolCallIdEl))
                    {
                        toolUseId = toolCallIdEl.GetString() ?? "";
                    }
                    // One error block marks the whole result as an error.
                    isError |= block.TryGetProperty("isError", out var isErrorEl)
                        && isErrorEl.ValueKind == JsonValueKind.True;
                    if (block.TryGetProperty("content", out var resultBlocks)
                        && resultBlocks.ValueKind == JsonValueKind.Array)
                    {
                        var blockText = FlattenContentBlocks(resultBlocks);
                        if (!string.IsNullOrEmpty(blockText))
                        {
                            // Texts from several result blocks are joined with newlines.
                            text = string.IsNullOrEmpty(text) ? blockText : text + "\n" + blockText;
                        }
                    }
                }
            }
            // Falls back to the message source's callId when no block had one.
            if (string.IsNullOrEmpty(toolUseId)
                && message.TryGetProperty("source", out var source)
                && source.ValueKind == JsonValueKind.Object
                && source.TryGetProperty("callId", out var callId))
            {
                toolUseId = callId.GetString() ?? "";
            }
        }

        // The top-level error is used only when no block was already flagged as an error.
        if (!isError && data.TryGetProperty("error", out var errorEl) && errorEl.ValueKind == JsonValueKind.Object)
        {
            isError = true;
            var errorName = errorEl.TryGetProperty("name", out var nEl) ? nEl.GetString() : null;
            var errorCode = errorEl.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null;
            // For example, name "Timeout" and code "E1" give "Timeout: E1"; empty parts are left
            // out, so no stray colon.
            var composed = string.Join(": ", new[] { errorName, errorCode }.Where(p => !string.IsNullOrEmpty(p)));
            if (!string.IsNullOrEmpty(composed))
            {
                text = string.IsNullOrEmpty(text) ? composed : text + "\n" + composed;
            }
        }

        var resultMessage = NewAssistant(messageType: "toolResult", raw: raw);
        resultMessage.Content = new ToolResultContent
        {
            Content = text,
            IsError = isError,
            ToolUseId = toolUseId,
            ToolName = _toolNamesByCallId.GetValueOrDefault(toolUseId, "")
        };
        SaveMessage(resultMessage);
    }

    /// <summary>
    /// Emit a dedicated `toolUse` row for a canonicalized `todo/write`.
    /// Snapshot dedup skips a TodoWrite identical to the one last emitted
    /// from a tool call.
    /// </summary>
    private void HandleTodoWrite(JsonElement data, string raw)
    {
        var input = new Dictionary<string, object?>();
        if (data.TryGetProperty("todos", out var todosEl) && todosEl.ValueKind == JsonValueKind.Array)
        {
            input["todos"] = JsonSerializer.Deserialize<List<object?>>(todosEl.GetRawText()) ?? new List<object?>();
        }
        var (canonicalName, normalized) = ToolCanonicalizer.Normalize("todo_write", input);

        var snapshot = JsonSerializer.Serialize(normalized);
        // The match is used once: clearing the snapshot lets a later identical write show.
        if (snapshot == _lastTodoWriteSnapshot)
        {
            _lastTodoWriteSnapshot = null;
            return;
        }

        var message = NewAssistant(messageType: "toolUse", raw: raw);
        message.Content = new ToolUseContent
        {
            Name = canonicalName,
            ToolUseId = $"todo-{Guid.NewGuid().ToString("N")[..8]}",
            Input = normalized
        };
        SaveMessage(message);
    }

    private void FlushAssistant()
    {
        // State is cleared first, so the next delta always starts a new row even when this one is
        // not saved.
        var pending = _currentAssistant;
        _currentAssistant = null;
        _assistantContent = null;
        if (pending?.Content is not AssistantMessageContent pendingContent)
        {
            return;
        }
        // An empty bubble keeps the blank row saved by EnsureAssistant, without updating it or
        // stamping a time.
        if (string.IsNullOrEmpty(pendingContent.Content) && string.IsNullOrEmpty(pendingContent.Thinking))
        {
            return;
        }
        if (_segmentStartTime != default && pending.ProcessingTimeMs == 0)
        {
            // The time runs from the turn start, or from the last usage frame, up to this flush.
            pending.ProcessingTimeMs = (int)(DateTime.UtcNow - _segmentStartTime).TotalMilliseconds;
        }
        _chatService.UpdateMessage(pending);
    }

    private void EnsureAssistant()
    {
        if (_currentAssistant != null)
        {
            return;
        }
        _currentAssistant = NewAssistant(messageType: "output", raw: "");
        _assistantContent = new AssistantMessageContent();
        _currentAssistant.Content = _assistantContent;
        SaveMessage(_currentAssistant);
    }

    private void SaveMessage(ChatMessage message)
    {
        // A chat id of zero or below makes the renderer build rows without storing them or calling
        // the callback.
        if (_chatId <= 0)
        {
            return;
        }
        _chatService.AddMessageToChat(message, _chatId);
        _onMessage?.Invoke(message);
    }

    private ChatMessage NewAssistant(string messageType, string raw) => new()
    {
        ChatId = _chatId,
        Role = "assistant",
        MessageType = messageType,
        SessionId = SessionId,
        Raw = raw,
        CreatedAt = DateTime.UtcNow
    };

    private static Dictionary<string, object?> ParseToolArguments(string? arguments)
    {
        if (!string.IsNullOrWhiteSpace(arguments))
        {
            try
            {
                // A JSON literal null parses to null and falls through to the wrap below.
                var parsed = JsonSerializer.Deserialize<Dictionary<string, object?>>(arguments);
                if (parsed != null)
                {
                    return parsed;
                }
            }
            catch (JsonException)
            {
                // fall through; opaque string args still scalar-wrapped below
            }
        }
        // For example, "ls -la" becomes { "arguments": "ls -la" }.
        return string.IsNullOrWhiteSpace(arguments)
            ? new Dictionary<string, object?>()
            : new Dictionary<string, object?> { ["arguments"] = arguments };
    }

    private static string FlattenContentBlocks(JsonElement blocks)
    {
        var sb = new List<string>();
        var imageCount = 0;
        var otherCount = 0;
        foreach (var block in blocks.EnumerateArray())
        {
            var type = block.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
            switch (type)
            {
                case "text":
                    var blockText = block.TryGetProperty("text", out var textEl) ? textEl.GetString() : null;
                    if (!string.IsNullOrEmpty(blockText))
                    {
                        sb.Add(blockText);
                    }
                    break;
                case "image":
                    imageCount++;
                    break;
                // Nested tool-result blocks and blocks with no type are not counted.
                case "tool-result":
                    break;
                case null:
                    break;
                default:
                    otherCount++;
                    break;
            }
        }
        // For example, two images and one audio block add "2 image attachments" and "1 non-text
        // block".
        if (imageCount > 0)
        {
            sb.Add(imageCount == 1 ? "1 image attachment" : $"{imageCount} image attachments");
        }
        if (otherCount > 0)
        {
            sb.Add(otherCount == 1 ? "1 non-text block" : $"{otherCount} non-text blocks");
        }
        return string.Join("\n", sb);
    }

    private static long ReadLong(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }
        // GetInt64 throws if a number has a fraction or is out of range.
        return el.GetInt64();
    }
}
