/*
 * Proxies chat requests to a DeepSeek upstream over two paths: an OpenAI-compatible
 * chat-completions path and an Anthropic-compatible messages path. On the OpenAI path, a request
 * transformer injects reasoning_content from a ReasoningCache into the body. The upstream reply is
 * then streamed or buffered through a response processor that writes new reasoning back into that
 * same cache instance. On the Anthropic path, the model name is rewritten and tool_use/tool_result
 * ordering is repaired by ReorderToolResults before bytes are forwarded mostly unchanged, with
 * token usage read along the way. ConvertRequest exposes the same ordering repair on its own, and
 * the two usage extractors read token counts from OpenAI-style bodies or SSE chunks.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Agent.Data;
using Agent.Services.Proxy.Models;
using Agent.Services.Proxy.DeepSeek;
using Agent.Services.Proxy.Reasoning;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Proxy.Converters;

/// <summary>
/// DeepSeek protocol converter. OpenAI-compatible proxy with deterministic
/// reasoning_content round-trip via local cache.
/// </summary>
public class DeepSeekProtocolConverter : IProtocolConverter
{
    public Models.ProviderType ProviderType => Models.ProviderType.DeepSeek;

    private readonly ILogger<DeepSeekProtocolConverter> _logger;
    /// <summary>
    /// One cache instance is shared by the per-request MessageNormalizer and the response
    /// processor, so reasoning saved while a reply is processed can be injected again on a later
    /// turn of the same conversation.
    /// </summary>
    private readonly ReasoningCache _reasoningCache;
    private readonly DeepSeekResponseProcessor _responseProcessor;

    public DeepSeekProtocolConverter(ILogger<DeepSeekProtocolConverter> logger, string proxyDbPath)
    {
        _logger = logger;
        // The cache lives as long as this converter and is opened on the given database path. The
        // processor receives this exact instance rather than its own.
        _reasoningCache = new ReasoningCache(proxyDbPath, 604800); // 7 days TTL
        _responseProcessor = new DeepSeekResponseProcessor(_reasoningCache);
    }

    /// <summary>
    /// Reorders tool_result blocks and strips blocks DeepSeek does not accept;
    /// passes the request through unchanged if that fails.
    /// </summary>
    public (string body, string conversionLog) ConvertRequest(string requestBody, string model)
    {
        // ReorderToolResults already returns the original body when its own parsing fails. This
        // catch is a second net for anything thrown outside that inner try, and it still forwards
        // the client body verbatim.
        try
        {
            var (result, reorderLog) = ReorderToolResults(requestBody);
            return (result, reorderLog);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DeepSeek request conversion failed, passing through unchanged");
            return (requestBody, "DeepSeek passthrough (error)");
        }
    }

    public (string chunk, Agent.Services.Proxy.Models.TokenUsage? usage) ProcessStreamChunk(string chunk, string model)
    {
        // Only SSE data lines carry JSON. Blank lines, comments, other SSE fields and the [DONE]
        // sentinel come back unchanged with no usage.
        if (string.IsNullOrEmpty(chunk) || !chunk.StartsWith("data: ") || chunk == "data: [DONE]")
        {
            return (chunk, null);
        }

        // Drops the six-character "data: " prefix so the remainder can be parsed as JSON.
        var json = chunk.Substring(6);
        TokenUsage? usage = null;

        try
        {
            using var doc = JsonDocument.Parse(json); var root = doc.RootElement;
            // Usage is read only from a non-null usage object that contains prompt_tokens. Chunks
            // with "usage": null or no usage yield null. For example,
            // {"usage":{"prompt_tokens":10,"completion_tokens":5}} gives TotalTokens 15, because
            // total_tokens is absent and the sum is used.
            if (root.TryGetProperty("usage", out var usageEl) && usageEl.ValueKind != JsonValueKind.Null &&
                usageEl.TryGetProperty("prompt_tokens", out _))
            {
                usage = new TokenUsage();
                if (usageEl.TryGetProperty("prompt_tokens", out var pt)) usage.PromptTokens = pt.GetInt32();
                if (usageEl.TryGetProperty("completion_tokens", out var ct)) usage.CompletionTokens = ct.GetInt32();
                if (usageEl.TryGetProperty("total_tokens", out var tt)) usage.TotalTokens = tt.GetInt32();
                else usage.TotalTokens = usage.PromptTokens + usage.CompletionTokens;
            }
        }
        catch { }
        // Parse errors and non-integer counts are swallowed. The chunk text is always returned
        // exactly as received, since this method only reads it.
        return (chunk, usage);
    }

    public Agent.Services.Proxy.Models.TokenUsage? ExtractUsage(string responseBody)
    {
        // Unlike the stream variant, any usage property is accepted even without prompt_tokens. A
        // JSON null usage makes TryGetProperty throw, and the catch turns that into a null result.
        if (string.IsNullOrEmpty(responseBody)) return null;
        try
        {
            using var doc = JsonDocument.Parse(responseBody); var root = doc.RootElement;
            if (root.TryGetProperty("usage", out var usageEl))
            {
                var usage = new TokenUsage();
                if (usageEl.TryGetProperty("prompt_tokens", out var pt)) usage.PromptTokens = pt.GetInt32();
                if (usageEl.TryGetProperty("completion_tokens", out var ct)) usage.CompletionTokens = ct.GetInt32();
                if (usageEl.TryGetProperty("total_tokens", out var tt)) usage.TotalTokens = tt.GetInt32();
                else usage.TotalTokens = usage.PromptTokens + usage.CompletionTokens;
                return usage;
            }
        }
        catch { }
        return null;
    }

    public string BuildUpstreamUrl(string baseUrl, string requestPath)
    {
        // Anthropic style path /v1/messages → /v1/chat/completions
        var path = requestPath;
        // Only a path ending in /v1/messages is rewritten. For example, "/proxy/v1/messages"
        // becomes "/proxy/v1/chat/completions", while any other path is appended unchanged.
        if (path.EndsWith("/v1/messages"))
        {
            path = path.Replace("/v1/messages", "/v1/chat/completions");
        }

        // Trimming the base's trailing slash avoids a double slash, since requestPath is expected
        // to start with one.
        return baseUrl.TrimEnd('/') + path;
    }

    /// <summary>
    /// The set is case-insensitive, so client header names match however they are cased. It covers
    /// both bearer-style and Anthropic-style key headers.
    /// </summary>
    private static readonly HashSet<string> HeadersToForward = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization", "content-type",
        "x-api-key",
        "anthropic-version", "anthropic-beta"
    };

    public HashSet<string> GetHeadersToForward() => HeadersToForward;

    /// <summary>IHttpClientFactory - tagged with "ProxyClient" name for connection pooling.</summary>
    public IHttpClientFactory? HttpClientFactory { get; set; }

    /// <summary>Optional HTTP proxy URL for upstream requests</summary>
    public string? HttpProxyUrl { get; set; }

    /// <summary>
    /// Used when there is neither a proxy URL nor a factory. Every client built on it passes
    /// disposeHandler false, so disposing a client leaves this handler usable.
    /// </summary>
    private static readonly HttpClientHandler SharedHandler = new HttpClientHandler();
    private static readonly object ProxyHandlerLock = new();
    /// <summary>
    /// The proxy handler and the URL it was built for are static, so all converter instances share
    /// one handler. ProxyHandlerLock guards reads and writes of both fields.
    /// </summary>
    private static HttpClientHandler? _proxyHandler;
    private static string? _proxyHandlerUrl;

    /// <summary>Create an HttpClient using IHttpClientFactory or fallback. Optional custom timeout.
    /// Pass Timeout.InfiniteTimeSpan for SSE streams (DeepSeek thinking can exceed 100s).</summary>
    private HttpClient CreateHttpClient(TimeSpan? timeout = null)
    {
        HttpClient client;
        if (!string.IsNullOrEmpty(HttpProxyUrl))
        {
            HttpClientHandler handler;
            lock (ProxyHandlerLock)
            {
                // The handler is built on first use and rebuilt whenever HttpProxyUrl differs from
                // the URL it was made with. Clients created earlier keep the handler they already
                // hold.
                if (_proxyHandler == null || _proxyHandlerUrl != HttpProxyUrl)
                {
                    _proxyHandler = new HttpClientHandler
                    {
                        Proxy = new System.Net.WebProxy(new System.Uri(HttpProxyUrl)),
                        UseProxy = true
                    };
                    _proxyHandlerUrl = HttpProxyUrl;
                }
                handler = _proxyHandler;
            }
            // disposeHandler false keeps the cached proxy handler alive after this client is
            // disposed, so later requests can reuse it.
            client = new HttpClient(handler, disposeHandler: false);
        }
        else
        {
            // A factory client named "ProxyClient" is preferred. Without a factory, a new client
            // wraps SharedHandler.
            client = HttpClientFactory?.CreateClient("ProxyClient") ?? new HttpClient(SharedHandler, disposeHandler: false);
        }
        // The timeout is set only when one is passed. The OpenAI path passes InfiniteTimeSpan,
        // while the Anthropic path passes nothing and keeps the client's default.
        if (timeout.HasValue)
            client.Timeout = timeout.Value;
        return client;
    }

    // ──────────────────────────────────────────────────────────────────────
    // ReorderToolResults
    //
    // DeepSeek enforces strict Anthropic tool_use/tool_result adjacency:
    //   "tool_use ids were found without tool_result blocks immediately after"
    //
    // This method fixes messages where tool_results are misplaced:
    //   - Text blocks after tool_results in a user message → moved into a new user message
    //   - tool_results reordered to match the preceding assistant tool_use order
    //   - tool_use blocks without a matching tool_result are removed
    //
    // Also removes redacted_thinking blocks (not understood by DeepSeek).
    // ──────────────────────────────────────────────────────────────────────
    private (string request, string log) ReorderToolResults(string requestBody)
    {
        var log = new StringBuilder();
        // The summary has the form "user[text] → assistant[text,tool_use] → user(text)", and it is
        // logged again after conversion so the two can be compared.
        log.AppendLine($"Source messages: {GetMessageSummary(requestBody)}");

        try
        {
            var node = JsonNode.Parse(requestBody);
            // A non-object root or a missing messages array returns the original string untouched,
            // including its formatting.
            if (node is not JsonObject root) return (requestBody, log.ToString());

            if (root["messages"] is not JsonArray messages)
                return (requestBody, log.ToString());

            _logger.LogInformation("ReorderToolResults: processing {Count} messages", messages.Count);
            var originalCount = messages.Count;

            // Remove top-level metadata (it can confuse DeepSeek)
            if (root.Remove("metadata"))
                log.AppendLine("Removed top-level field: metadata");

            // Step 1: Remove redacted_thinking blocks
            for (int i = 0; i < messages.Count; i++)
            {
                // Steps 1 to 3 edit the messages array in place, so each step sees the changes
                // made by the earlier ones.
                if (messages[i] is not JsonObject msg) continue;
                var content = msg["content"];
                if (content is not JsonArray arr) continue;

                // Only array content is scanned. Plain string content has no blocks and is
                // skipped.
                bool hasRedacted = arr.Any(b =>
                    b is JsonObject o && o["type"]?.GetValue<string>() == "redacted_thinking");

                if (hasRedacted)
                {
                    log.AppendLine($"msg[{i}]: removed redacted_thinking blocks");
                    // A fresh array is built because a JsonNode that already has a parent cannot
                    // be added to another array. DeepClone supplies detached copies.
                    var filtered = new JsonArray();
                    foreach (var block in arr)
                    {
                        if (block is JsonObject bo && bo["type"]?.GetValue<string>() == "redacted_thinking")
                            continue;
                        filtered.Add(DeepClone(block));
                    }
                    msg["content"] = filtered;
                }
            }

            // Step 2: Split user messages containing BOTH tool_result AND text blocks
            var splits = new List<(int idx, JsonNode msg)>();

            for (int i = 0; i < messages.Count; i++)
            {
                if (messages[i] is not JsonObject msg) continue;
                // Only user messages are split. Assistant and other roles keep their blocks in
                // place.
                if (msg["role"]?.GetValue<string>() != "user") continue;

                if (msg["content"] is not JsonArray arr) continue;

                // Check if any tool_result precedes a text block
                bool sawToolResult = false;
                var textBlocks = new JsonArray();
                bool splitDone = false;

                // This first pass only detects text that follows a tool_result. For example, [text
                // A, tool_result 1, text B, tool_result 2] collects [B], while text A stays
                // because it precedes every tool_result.
                foreach (var block in arr)
                {
                    if (block is JsonObject bo && bo["type"]?.GetValue<string>() == "tool_result")
                    {
                        sawToolResult = true;
                        continue;
                    }
                    // After a tool_result, separate text blocks must go elsewhere
                    if (sawToolResult && block is JsonObject bo2 && bo2["type"]?.GetValue<string>() == "text")
                    {
                        splitDone = true;
                        textBlocks.Add(DeepClone(block));
                    }
                }

                if (splitDone)
                {
                    log.AppendLine($"msg[{i}]: split user message — separated {textBlocks.Count} text block(s) after tool_result into new user message");
                    var newMsgContent = new JsonArray();
                    // The second pass applies the same rule to rebuild the message. Text after the
                    // first tool_result is dropped because it was already copied into textBlocks,
                    // while non-text blocks such as images stay where they were. The example
                    // becomes [text A, tool_result 1, tool_result 2].
                    sawToolResult = false;
                    // Rebuild original message: keep everything, but we need
                    // to remove the text blocks and insert them as a new message after
                    foreach (var block in arr)
                    {
                        if (block is JsonObject bo && bo["type"]?.GetValue<string>() == "tool_result")
                            sawToolResult = true;
                        if (sawToolResult && block is JsonObject bo2 && bo2["type"]?.GetValue<string>() == "text")
                            continue;
                        newMsgContent.Add(DeepClone(block));
                    }
                    msg["content"] = newMsgContent;

                    // A single moved text block is flattened into plain string content, so the
                    // example yields a user message with content "B". Two or more moved blocks
                    // stay as an array.
                    var newMsg = new JsonObject
                    {
                        ["role"] = "user",
                        ["content"] = textBlocks.Count == 1 ? textBlocks[0]?["text"]?.GetValue<string>() ?? "" : textBlocks
                    };
                    // i + 1 is an index in the array before any insertion, which is why the
                    // insertion step below works from the highest index down.
                    splits.Add((i + 1, newMsg));
                }
            }

            // Insert split messages (reverse order to preserve indices)
            foreach (var (idx, split) in splits.OrderByDescending(x => x.idx))
            {
                // Inserting in descending order keeps the lower targets valid. With splits at 3
                // and 6, inserting at 6 first leaves index 3 pointing where it did.
                messages.Insert(idx, split);
            }

            // Step 3: Reorder tool_results — pair them with the assistant's tool_use
            // sequence. DeepSeek requires tool_result sequence to exactly match the
            // preceding assistant tool_use sequence. If order differs, error:
            // "tool id(call_xxx) not found". Fix by reordering tool_results.
            for (int i = 0; i < messages.Count; i++)
            {
                if (messages[i] is not JsonObject msg) continue;
                var role = msg["role"]?.GetValue<string>();
                if (role != "assistant") continue;

                var content = msg["content"];
                if (content is not JsonArray arr) continue;

                // Collect tool_use IDs from this assistant message
                var toolUseIds = new List<string>();
                var toolUseIndices = new List<int>();
                // Records the position and id of each tool_use block that has a non-empty id.
                // tool_use blocks without an id are never paired, orphaned or removed.
                for (int j = 0; j < arr.Count; j++)
                {
                    if (arr[j] is not JsonObject o) continue;
                    if (o["type"]?.GetValue<string>() != "tool_use") continue;
                    var id = o["id"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(id))
                    {
                        toolUseIds.Add(id);
                        toolUseIndices.Add(j);
                    }
                }
                if (toolUseIds.Count == 0) continue;

                _logger.LogInformation(
                    "ReorderToolResults: assistant msg[{Idx}] has {Count} tool_use blocks: {Ids}",
                    i, toolUseIds.Count, string.Join(", ", toolUseIds));

                // Collect tool_results from the immediately following user message(s).
                // Stop at the first non-user message to avoid wrongly reordering
                // tool results across an intervening assistant turn.
                var resultUserIndices = new List<int>();
                var allToolResultIds = new HashSet<string>();
                var toolResultBlocks = new List<(int msgIdx, string toolUseId, JsonNode block)>();
                // Scans the run of consecutive user messages after the assistant. Non-object
                // entries are skipped without ending the run, and the first non-user role stops
                // it.
                for (int j = i + 1; j < messages.Count; j++)
                {
                    if (messages[j] is not JsonObject userMsg) continue;
                    var role2 = userMsg["role"]?.GetValue<string>();
                    if (role2 != "user") break;
                    resultUserIndices.Add(j);
                    var content2 = userMsg["content"];
                    if (content2 is not JsonArray arr2) continue;
                    foreach (var block in arr2)
                    {
                        if (block is not JsonObject o) continue;
                        if (o["type"]?.GetValue<string>() != "tool_result") continue;
                        // A tool_result without tool_use_id is recorded under the empty string.
                        // Because tool_use ids here are non-empty, it never matches and ends up in
                        // the unmatched tail.
                        var trId = o["tool_use_id"]?.GetValue<string>() ?? "";
                        allToolResultIds.Add(trId);
                        toolResultBlocks.Add((j, trId, block));
                    }
                }
                // If the assistant message is last, or is followed directly by a non-user message,
                // it is left unchanged even when its tool_use blocks have no results.
                if (resultUserIndices.Count == 0) continue;

                // No tool_results found in the following user message(s) — the assistant's
                // tool_use blocks have no matching tool_result.
                // Remove the tool_use blocks to prevent DeepSeek "tool id not found" error.
                if (allToolResultIds.Count == 0 || toolResultBlocks.Count == 0)
                {
                    _logger.LogWarning(
                        "ReorderToolResults: msg[{Idx}] has NO tool_results — removing all {Count} tool_use blocks",
                        i, toolUseIds.Count);
                    log.AppendLine($"msg[{i}]: removed all {toolUseIds.Count} orphaned tool_use blocks (no matching tool_results)");
                    // Also remove any user messages that only contained tool_results (no text).
                    log.AppendLine($"msg[{i}]: removed {resultUserIndices.Count} user message(s) containing only tool_result blocks");

                    // Rebuild assistant message without tool_use blocks
                    var newAssistantContent = new JsonArray();
                    // Keeps every block except the recorded tool_use positions, so text, thinking
                    // and id-less tool_use blocks survive.
                    for (int k = 0; k < arr.Count; k++)
                    {
                        if (toolUseIndices.Contains(k)) continue;
                        newAssistantContent.Add(DeepClone(arr[k]));
                    }

                    // Content is collapsed in three ways: no blocks left becomes "", a lone text
                    // block becomes its string, and anything else stays an array.
                    if (newAssistantContent.Count == 0)
                        msg["content"] = ""; // Empty content is fine for assistant
                    else if (newAssistantContent.Count == 1 &&
                             newAssistantContent[0] is JsonObject onlyText &&
                             onlyText["type"]?.GetValue<string>() == "text")
                        msg["content"] = onlyText["text"]?.GetValue<string>() ?? "";
                    else
                        msg["content"] = newAssistantContent;

                    RemoveUserToolResultMessages(messages, resultUserIndices);
                    // With its tool_use blocks gone there is nothing left to pair, so the reorder
                    // below is skipped for this assistant message.
                    continue;
                }
                // Collects tool_use ids that have no result anywhere in the following user run.
                // Results pointing at unknown ids are not counted here and are handled later.
                var orphanedToolUseIds = new HashSet<string>();
                foreach (var id in toolUseIds)
                {
                    if (!allToolResultIds.Contains(id))
                        orphanedToolUseIds.Add(id);
                }

                if (orphanedToolUseIds.Count > 0)
                {
                    // Some tool_use blocks have no matching tool_result — remove them
                    // to prevent DeepSeek "tool_use ids were found without tool_result blocks" error.
                    _logger.LogWarning(
                        "ReorderToolResults: msg[{Idx}] has {Count} orphaned tool_use blocks: {Ids}",
                        i, orphanedToolUseIds.Count, string.Join(", ", orphanedToolUseIds));
                    log.AppendLine($"msg[{i}]: removed {orphanedToolUseIds.Count} orphaned tool_use blocks: [{string.Join(", ", orphanedToolUseIds)}]");

                    // Rebuild assistant message content without orphaned tool_use blocks
                    var newArr = new JsonArray();
                    // Only tool_use blocks whose id is orphaned are dropped. Blocks with a null id
                    // and all other block types are copied across.
                    foreach (var block in arr)
                    {
                        if (block is JsonObject o && o["type"]?.GetValue<string>() == "tool_use")
                        {
                            var id = o["id"]?.GetValue<string>();
                            if (id != null && orphanedToolUseIds.Contains(id))
                                continue;
                        }
                        newArr.Add(DeepClone(block));
                    }
                    if (newArr.Count == 0)
                        msg["content"] = "";
                    else if (newArr.Count == 1 && newArr[0] is JsonObject onlyText &&
                             onlyText["type"]?.GetValue<string>() == "text")
                        msg["content"] = onlyText["text"]?.GetValue<string>() ?? "";
                    else
                        msg["content"] = newArr;

                    // Also remove orphaned tool_results from following user messages
                    foreach (var userIdx in resultUserIndices)
                    {
                        if (messages[userIdx] is not JsonObject userMsg) continue;
                        var content2 = userMsg["content"];
                        if (content2 is not JsonArray arr2) continue;
                        var newArr2 = new JsonArray();
                        foreach (var block in arr2)
                        {
                            if (block is JsonObject o && o["type"]?.GetValue<string>() == "tool_result")
                            {
                                var trId = o["tool_use_id"]?.GetValue<string>();
                                if (trId != null && orphanedToolUseIds.Contains(trId))
                                    continue;
                            }
                            newArr2.Add(DeepClone(block));
                        }
                        // A user message left with no blocks gets empty-string content rather than
                        // an empty array.
                        userMsg["content"] = newArr2.Count > 0 ? newArr2 : (JsonNode)"";
                    }

                    // Update toolResultBlocks and toolUseIds to exclude orphans
                    toolResultBlocks.RemoveAll(r => orphanedToolUseIds.Contains(r.toolUseId));
                    var remainingToolUseIds = new List<string>();
                    foreach (var id in toolUseIds)
                    {
                        if (!orphanedToolUseIds.Contains(id))
                            remainingToolUseIds.Add(id);
                    }
                    // From here on, toolUseIds lists only ids that have a result. That list is the
                    // target order for the reorder below.
                    toolUseIds = remainingToolUseIds;
                }

                // Nothing is left to reorder for this assistant message.
                if (toolResultBlocks.Count == 0) continue;

                // Log current order
                var currentOrder = toolResultBlocks.Select(r => r.toolUseId).ToList();
                log.AppendLine($"msg[{i}]: reordered {toolResultBlocks.Count} tool_result blocks from [{string.Join(", ", currentOrder)}] to [{string.Join(", ", toolUseIds)}]");

                // Build reordered list: for each tool_use, find its matching tool_result
                var reorderedBlocks = new List<JsonNode>();
                var usedIndices = new HashSet<int>();

                // For each tool_use id in assistant order, the first unused result with that id is
                // taken. For example, tool_use [a, b] with results [b, a, x] gives [a, b, x]. A
                // duplicate result for an id is not consumed by the first match and falls to the
                // tail.
                foreach (var trId in toolUseIds)
                {
                    for (int k = 0; k < toolResultBlocks.Count; k++)
                    {
                        if (usedIndices.Contains(k)) continue;
                        if (toolResultBlocks[k].toolUseId == trId)
                        {
                            reorderedBlocks.Add(toolResultBlocks[k].block);
                            usedIndices.Add(k);
                            break;
                        }
                    }
                }

                // Add any remaining tool_results that didn't match
                for (int k = 0; k < toolResultBlocks.Count; k++)
                {
                    // Results with unknown, empty or duplicate ids keep their relative order,
                    // placed after all matched ones.
                    if (!usedIndices.Contains(k))
                        reorderedBlocks.Add(toolResultBlocks[k].block);
                }

                // Replace tool_result blocks in the user messages
                var blockIndex = 0;
                // Reordered results are written into the existing tool_result slots in sequence
                // across the whole user run, so a result can move between messages. For example,
                // user1 [tool_result b, text] and user2 [tool_result a] with order [a, b] become
                // user1 [tool_result a, text] and user2 [tool_result b]. Other blocks keep their
                // positions.
                foreach (var userIdx in resultUserIndices)
                {
                    if (messages[userIdx] is not JsonObject userMsg) continue;
                    var content2 = userMsg["content"];
                    if (content2 is not JsonArray arr2) continue;

                    var newArr = new JsonArray();
                    foreach (var block in arr2)
                    {
                        if (block is JsonObject o && o["type"]?.GetValue<string>() == "tool_result")
                        {
                            if (blockIndex < reorderedBlocks.Count)
                            {
                                // Each block is cloned because the stored nodes still belong to
                                // the arrays they came from.
                                newArr.Add(DeepClone(reorderedBlocks[blockIndex]));
                                blockIndex++;
                            }
                        }
                        else
                        {
                            newArr.Add(DeepClone(block));
                        }
                    }
                    userMsg["content"] = newArr;
                }
            }

            var convertedCount = messages.Count;
            // The count changes through splits (one more message each) or through removed
            // tool_result-only user messages.
            if (convertedCount != originalCount)
                log.AppendLine($"Message count changed: {originalCount} → {convertedCount}");
            log.AppendLine($"Converted messages: {GetMessageSummary(root.ToJsonString())}");

            // The output is compact re-serialized JSON, so the original whitespace and formatting
            // are not kept.
            return (root.ToJsonString(), log.ToString());
        }
        catch (Exception ex)
        {
            // On any failure the untouched client body is returned, and the error text is added to
            // the log.
            log.AppendLine($"ERROR during conversion: {ex.Message}");
            return (requestBody, log.ToString());
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    // ProxyOpenAiProtocolAsync — DeepSeek OpenAI-compatible path
    // ──────────────────────────────────────────────────────────────────────
    public async Task<ProxyResult> ProxyOpenAiProtocolAsync(
        HttpContext context,
        ProxyEndpoint endpoint,
        string requestBody,
        string upstreamModel,
        CancellationToken cancellationToken)
    {
        // The response is written straight to context. The returned result only carries the
        // conversion log and token counts back to the caller.
        var result = new ProxyResult();

        // ─── 1. Prepare request (normalize + cache-inject reasoning) ──
        var normalizer = new MessageNormalizer(_reasoningCache);
        // A fresh normalizer and transformer are built per request, both backed by the shared
        // cache. The auth string passed to PrepareRequest joins the endpoint's AuthType and ApiKey
        // with a space.
        var transformer = new DeepSeekRequestTransformer(normalizer);
        var prepared = transformer.PrepareRequest(
            requestBody,
            endpoint,
            $"{endpoint.AuthType} {endpoint.ApiKey}",
            upstreamModel);

        // Reports how many assistant messages had reasoning filled from the cache and how many
        // could not be found.
        result.ConversionLog =
            $"DeepSeek OpenAI: {prepared.PatchedReasoningMessages} patched, {prepared.MissingReasoningMessages} missing";

        // ─── 2. Abort on missing reasoning if strategy = reject ────────
        var settings = DeepSeekProviderSettings.FromJson(endpoint.Settings);
        // With the "reject" strategy, any missing reasoning answers 409 before the upstream is
        // contacted. Any other strategy value continues with the prepared payload.
        if (prepared.MissingReasoningMessages > 0 && settings.MissingReasoningStrategy == "reject")
        {
            context.Response.StatusCode = 409;
            context.Response.ContentType = "application/json; charset=utf-8";
            var errorPayload = new
            {
                error = new {
                    message = $"Missing cached DeepSeek reasoning_content for {prepared.MissingReasoningMessages} assistant message(s). Start a new chat.",
                    type = "missing_reasoning_content",
                    code = "missing_reasoning_content",
                    missing_reasoning_content = prepared.MissingReasoningMessages
                }
            };
            await context.Response.WriteAsync(
                System.Text.Json.JsonSerializer.Serialize(errorPayload),
                cancellationToken);
            // Returns early with only ConversionLog set, so no token counts are recorded for a
            // rejected request.
            return result;
        }

        // ─── 2.5. Forward to upstream using HttpRequestMessage ───────
        var httpClient = CreateHttpClient(Timeout.InfiniteTimeSpan); // no timeout for SSE

        var baseUrl = endpoint.BaseUrl.TrimEnd('/');
        // Without a configured chat endpoint the default is "chat/completions". For example, a
        // base ending in "/v1/" plus "/chat/completions" joins as ".../v1/chat/completions" with a
        // single slash.
        var chatEp = !string.IsNullOrEmpty(endpoint.ChatEndpoint) ? endpoint.ChatEndpoint.TrimStart('/') : "chat/completions";
        var url = $"{baseUrl}/{chatEp}";

        var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
        // The endpoint key wins. Without one, the client's x-api-key is tried first, then
        // Authorization with "Bearer " removed, and finally an empty string.
        var apiKey = string.IsNullOrEmpty(endpoint.ApiKey)
            ? (context.Request.Headers["x-api-key"].FirstOrDefault()
                ?? context.Request.Headers["Authorization"].FirstOrDefault()?.Replace("Bearer ", "")
                ?? "")
            : endpoint.ApiKey;
        // The scheme comes from the endpoint's AuthType, so AuthType "Bearer" and key K give
        // "Bearer K".
        httpRequest.Headers.Add("Authorization", $"{endpoint.AuthType} {apiKey}");

        // The upstream receives the transformer's payload, not the client's original body.
        httpRequest.Content = new StringContent(prepared.PayloadJson, System.Text.Encoding.UTF8, "application/json");

        HttpResponseMessage upstreamResponse;
        try
        {
            // Pass Timeout.InfiniteTimeSpan to disable HttpClient's default 100s timeout
            // for SSE streams. DeepSeek R1/thinking models can take 30s+ before the
            // first chunk, which was hitting the 100s default timeout.
            upstreamResponse = await httpClient.SendAsync(
                httpRequest,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is turned into a 502 JSON error. Cancellation and other
            // exceptions propagate to the caller.
            context.Response.StatusCode = 502;
            context.Response.ContentType = "application/json; charset=utf-8";
            var errorPayload = new { error = new { message = $"Upstream request failed: {ex.Message}", type = "upstream_error", code = "upstream_connection_failed" } };
            await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(errorPayload), cancellationToken);
            return result;
        }

        // ─── 3. Forward response ─────────────────────────────────────
        context.Response.StatusCode = (int)upstreamResponse.StatusCode;

        var contentType = upstreamResponse.Content.Headers.ContentType?.MediaType ?? "";
        // Streaming is decided by the upstream content type here and by the client's stream flag
        // below, read from the original request body.
        var isStream = contentType.Contains("text/event-stream");
        var isClientStream = IsStreamingRequest(requestBody);

        // The response is streamed when either the upstream reports an event stream or the client
        // asked for stream:true and the upstream answered with a success status.
        if (isStream || (isClientStream && upstreamResponse.IsSuccessStatusCode))
        {
            // Streaming: pipe SSE chunks with per-chunk processing
            context.Response.ContentType = "text/event-stream; charset=utf-8";
            // These values are set after the status code but before the first write, while
            // response headers can still change.
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Headers["Connection"] = "close";

            // Accumulator for deterministic reasoning cache
            var accumulator = new StreamAccumulator();
            // The scope key ties cached reasoning to this conversation and namespace. It is empty
            // when the transformer produced no normalized messages.
            var scope = prepared.NormalizedMessages != null
                ? ReasoningCacheKeys.ConversationScope(prepared.NormalizedMessages, prepared.CacheNamespace)
                : "";

            // Read SSE line-by-line for proper processing and token tracking
            using var upstreamStream = await upstreamResponse.Content.ReadAsStreamAsync(cancellationToken);
            using var reader = new StreamReader(upstreamStream);

            // Lines that are neither blank, SSE comments nor data lines (for example "event:"
            // lines) match no branch and are not written to the client.
            while (!reader.EndOfStream)
            {
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line == null) break;

                if (string.IsNullOrEmpty(line))
                {
                    // Empty line = SSE delimiter, forward it
                    await context.Response.WriteAsync("\n", cancellationToken);
                    await context.Response.Body.FlushAsync(cancellationToken);
                    continue;
                }

                if (line.StartsWith(":"))
                {
                    // SSE comment (keepalive), forward raw
                    await context.Response.WriteAsync(line + "\n", cancellationToken);
                    await context.Response.Body.FlushAsync(cancellationToken);
                    continue;
                }

                if (line.StartsWith("data: "))
                {
                    var data = line.Substring(6);
                    if (data == "[DONE]")
                    {
                        // The accumulated stream is handed to OnStreamEnd only when [DONE]
                        // arrives, so a stream that ends without the sentinel skips this step.
                        _responseProcessor.OnStreamEnd(accumulator, scope);
                        await context.Response.WriteAsync("data: [DONE]\n\n", cancellationToken);
                        await context.Response.Body.FlushAsync(cancellationToken);
                        break;
                    }

                    try
                    {
                        // Parse & process: populates accumulator, extracts token usage
                        var bytes = System.Text.Encoding.UTF8.GetBytes(data);
                        // The processor receives the raw bytes, the client's original model name,
                        // the accumulator and the scope. What it returns is written to the client
                        // instead of the upstream data.
                        var processed = _responseProcessor.ProcessStreamChunk(
                            bytes, prepared.OriginalModel, accumulator, scope);

                        // Extract token usage from each chunk
                        using var doc = JsonDocument.Parse(data);
                        // Usage is parsed separately from the unprocessed data. Each chunk
                        // carrying a usage object overwrites the counts stored in result.
                        if (doc.RootElement.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
                        {
                            ExtractOpenAiUsage(usage, result);
                        }

                        var processedLine = "data: " + System.Text.Encoding.UTF8.GetString(processed) + "\n\n";
                        // Each processed event is re-framed as "data: ...\n\n" rather than copied
                        // byte for byte.
                        await context.Response.WriteAsync(processedLine, cancellationToken);
                    }
                    catch
                    {
                        // Non-JSON data line (rare), forward raw
                        await context.Response.WriteAsync(line + "\n\n", cancellationToken);
                    }

                    await context.Response.Body.FlushAsync(cancellationToken);
                    continue;
                }
            }
        }
        else
        {
            // Non-streaming: buffer full response, post-process
            context.Response.ContentType = upstreamResponse.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";

            // The whole body is buffered in memory, so this branch suits only non-streamed
            // replies.
            var responseBytes = await upstreamResponse.Content.ReadAsByteArrayAsync(cancellationToken);

            // The status was already copied from the upstream, so only 2xx bodies go through
            // ProcessResponse. Error bodies are forwarded exactly as received.
            if (context.Response.StatusCode >= 200 && context.Response.StatusCode < 300)
            {
                responseBytes = _responseProcessor.ProcessResponse(
                    responseBytes,
                    prepared.OriginalModel,
                    prepared.NormalizedMessages,
                    prepared.CacheNamespace);
            }

            await context.Response.Body.WriteAsync(responseBytes, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// OpenAI field names are tried first and Anthropic-style names are the fallback. Total is
    /// taken only when present and is never computed here, and any field that is absent leaves the
    /// earlier value in result.
    /// </summary>
    private static void ExtractOpenAiUsage(JsonElement usage, ProxyResult result)
    {
        if (usage.TryGetProperty("prompt_tokens", out var pt))
            result.PromptTokens = pt.GetInt32();
        else if (usage.TryGetProperty("input_tokens", out pt))
            result.PromptTokens = pt.GetInt32();

        if (usage.TryGetProperty("completion_tokens", out var ct))
            result.CompletionTokens = ct.GetInt32();
        else if (usage.TryGetProperty("output_tokens", out ct))
            result.CompletionTokens = ct.GetInt32();

        if (usage.TryGetProperty("total_tokens", out var tt))
            result.TotalTokens = tt.GetInt32();
    }

    // ──────────────────────────────────────────────────────────────────────
    // ProxyAnthropicProtocolAsync — direct Anthropic-compatible pass-through
    // ──────────────────────────────────────────────────────────────────────
    public async Task<ProxyResult> ProxyAnthropicProtocolAsync(
        HttpContext context,
        ProxyEndpoint endpoint,
        string requestBody,
        string upstreamModel,
        CancellationToken cancellationToken)
    {
        var result = new ProxyResult();

        // No timeout is passed, so the client's default timeout also applies to streams on this
        // path.
        var httpClient = CreateHttpClient();

        // Build upstream URL: base_url + chat_endpoint (typically /anthropic/v1/messages)
        var baseUrl = endpoint.BaseUrl.TrimEnd('/');
        // The default path is "v1/messages", joined to the trimmed base with one slash.
        var chatEp = !string.IsNullOrEmpty(endpoint.ChatEndpoint) ? endpoint.ChatEndpoint.TrimStart('/') : "v1/messages";
        var url = $"{baseUrl}/{chatEp}";

        // Rewrite model
        string modifiedBody = RewriteModel(requestBody, upstreamModel);

        // Apply tool_result reordering so DeepSeek accepts the message sequence;
        // the reorder log is kept as the conversion log.
        var (reordered, reorderLog) = ReorderToolResults(modifiedBody);
        // The reorder runs on the model-rewritten body, and its log becomes this request's
        // conversion log.
        result.ConversionLog = reorderLog;

        var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);

        // Auth: Anthropic uses x-api-key header, not Bearer
        var apiKey = string.IsNullOrEmpty(endpoint.ApiKey)
            ? context.Request.Headers["x-api-key"].FirstOrDefault() ?? ""
            : endpoint.ApiKey;
        // The key comes from the endpoint or from the client's x-api-key. Unlike the OpenAI path,
        // the Authorization header is not consulted.
        httpRequest.Headers.Add("x-api-key", apiKey);

        httpRequest.Content = new StringContent(reordered, System.Text.Encoding.UTF8, "application/json");

        // Forward anthropic-* headers from client
        var anthropicHeaders = new[] { "anthropic-version", "anthropic-beta", "anthropic-dangerous-direct-browser-access" };
        // Only these three client headers are forwarded, each with all of its values.
        foreach (var header in anthropicHeaders)
        {
            var value = context.Request.Headers[header];
            if (!string.IsNullOrEmpty(value))
            {
                httpRequest.Headers.Add(header, value.ToArray());
            }
        }

        var isStreamRequested = IsStreamingRequest(requestBody);
        // The stream flag is read from the client body, which RewriteModel and the reorder do not
        // change.
        if (isStreamRequested)
        {
            httpRequest.Headers.Add("Accept", "text/event-stream");
        }

        HttpResponseMessage upstreamResponse;
        try
        {
            // Streaming requests return once headers arrive so the body can be read incrementally.
            // Other requests buffer the whole body first.
            upstreamResponse = await httpClient.SendAsync(
                httpRequest,
                isStreamRequested ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead,
                cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException becomes a 502. Other failures propagate to the caller.
            context.Response.StatusCode = 502;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(new { error = new { message = $"Upstream request failed: {ex.Message}", type = "upstream_error" } }), cancellationToken);
            return result;
        }

        context.Response.StatusCode = (int)upstreamResponse.StatusCode;

        // Copy upstream headers (except restricted ones)
        CopyResponseHeaders(upstreamResponse, context.Response);

        var contentType = upstreamResponse.Content.Headers.ContentType?.MediaType ?? "";
        var isStream = contentType.Contains("text/event-stream");

        // The streaming branch is also taken when the client asked for a stream but the upstream
        // answered with a non-stream body, such as an error; its lines are then forwarded as they
        // are.
        if (isStream || isStreamRequested)
        {
            context.Response.ContentType = "text/event-stream; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Headers["Connection"] = "close";

            // Anthropic SSE: read line-by-line, forward every line as is
            // and pick up token usage from data events.
            try
            {
                // Cancellation while reading ends the stream quietly, and the usage gathered so
                // far is still returned.
                using var upstreamStream = await upstreamResponse.Content.ReadAsStreamAsync(cancellationToken);
                using var reader = new StreamReader(upstreamStream);
                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync(cancellationToken);
                    if (line == null) break;

                    // Every line, blank ones included, is written back with a single "\n", so the
                    // upstream SSE framing is reproduced.
                    await context.Response.WriteAsync(line + "\n", cancellationToken);

                    if (line.StartsWith("data: "))
                    {
                        // Parse usage from SSE events (Anthropic sends usage in message_delta and message_stop)
                        var data = line.Substring(6);
                        try
                        {
                            using var d = JsonDocument.Parse(data);
                            // Usage can appear in several events, and each one updates result
                            // through ExtractAnthropicUsage.
                            if (d.RootElement.TryGetProperty("usage", out var usage))
                            {
                                ExtractAnthropicUsage(usage, result);
                            }
                        }
                        catch { }
                    }

                    // Flushing after every line sends each event to the client as soon as it is
                    // read.
                    await context.Response.Body.FlushAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException) { }
        }
        else
        {
            context.Response.ContentType = upstreamResponse.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";
            // The non-streamed body is passed through unchanged apart from the headers copied
            // above.
            var responseData = await upstreamResponse.Content.ReadAsByteArrayAsync(cancellationToken);
            await context.Response.Body.WriteAsync(responseData, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Only the fields present in an event are updated, and the total is recomputed every time. For
    /// example, input_tokens 100 followed by output_tokens 50 in a later event gives prompt 100,
    /// completion 50 and total 150.
    /// </summary>
    private static void ExtractAnthropicUsage(JsonElement usage, ProxyResult result)
    {
        if (usage.TryGetProperty("input_tokens", out var it))
            result.PromptTokens = it.GetInt32();
        if (usage.TryGetProperty("output_tokens", out var ot))
            result.CompletionTokens = ot.GetInt32();
        result.TotalTokens = result.PromptTokens + result.CompletionTokens;
    }

    // ──────────────────────────────────────────────────────────────────────
    // Shared helpers
    // ──────────────────────────────────────────────────────────────────────

    private static void RemoveUserToolResultMessages(JsonArray messages, List<int> userMsgIndices)
    {
        // Removes only user messages whose content is a non-empty array made entirely of
        // tool_result blocks. String content and mixed arrays are kept. The indices arrive in
        // ascending order, which the reverse removal loop below depends on.
        var removed = new List<int>();
        foreach (var idx in userMsgIndices)
        {
            if (messages[idx] is not JsonObject msg) continue;
            var content = msg["content"];

            // Check if content is an array with only tool_result blocks
            bool onlyToolResults;
            if (content is JsonArray arr)
                onlyToolResults = arr.Count > 0 && arr.All(b => b is JsonObject o && o["type"]?.GetValue<string>() == "tool_result");
            else
                onlyToolResults = false;

            if (onlyToolResults)
                removed.Add(idx);
        }
        // Remove in reverse order to preserve indices
        for (int i = removed.Count - 1; i >= 0; i--)
        {
            // Removing from the highest index down keeps the remaining lower indices valid.
            messages.RemoveAt(removed[i]);
        }
    }

    private static JsonNode? DeepClone(JsonNode? node)
    {
        // The JSON round-trip yields a copy with no parent, which is what allows it to be added to
        // a new JsonArray.
        return JsonNode.Parse(node?.ToJsonString()!);
    }

    // ──────────────────────────────────────────────────────────────────────
    // Message inspection (for debug logging)
    // ──────────────────────────────────────────────────────────────────────
    private static string GetMessageSummary(string json)
    {
        try
        {
            // Any parse or shape error, such as messages that are not an array, returns "(parse
            // error)" instead of throwing, because this output is used only for logging.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("messages", out var messages))
                return "(no messages)";

            var summaries = new List<string>();
            for (int i = 0; i < messages.GetArrayLength(); i++)
            {
                var msg = messages[i];
                // A message without a role is shown as "?". Blocks without a type are left out of
                // the bracketed list.
                var role = msg.TryGetProperty("role", out var r) ? r.GetString() : "?";
                var hasContent = msg.TryGetProperty("content", out var c);

                if (hasContent && c.ValueKind == JsonValueKind.Array)
                {
                    var types = new List<string>();
                    foreach (var block in c.EnumerateArray())
                    {
                        if (block.TryGetProperty("type", out var t))
                            types.Add(t.GetString() ?? "?");
                    }
                    summaries.Add($"{role}[{string.Join(",", types)}]");
                }
                else if (hasContent && c.ValueKind == JsonValueKind.String)
                {
                    summaries.Add($"{role}(text)");
                }
                else
                {
                    summaries.Add(role ?? "?");
                }
            }
            // For example, a user text message followed by an assistant with text and tool_use
            // reads "user(text) → assistant[text,tool_use]".
            return string.Join(" → ", summaries);
        }
        catch
        {
            return "(parse error)";
        }
    }

    private static string RewriteModel(string requestBody, string model)
    {
        // Parse errors are not caught here and propagate out of ProxyAnthropicProtocolAsync. The
        // root must be an object, because EnumerateObject throws otherwise.
        using var doc = JsonDocument.Parse(requestBody);
        var root = doc.RootElement;

        var dict = new Dictionary<string, JsonElement>();
        foreach (var prop in root.EnumerateObject())
        {
            // The collected elements point into the parsed document, so serialization has to
            // happen before the using scope disposes it.
            dict[prop.Name] = prop.Value;
        }
        // Replaces an existing model value or adds one when the body had none.
        dict["model"] = JsonSerializer.SerializeToElement(model);

        return JsonSerializer.Serialize(dict);
    }

    private static bool IsStreamingRequest(string requestBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(requestBody);
            // A missing stream field, invalid JSON or a non-boolean value (which makes GetBoolean
            // throw) all count as not streaming.
            if (doc.RootElement.TryGetProperty("stream", out var s))
                return s.GetBoolean();
        }
        catch { }
        return false;
    }

    private static void CopyResponseHeaders(HttpResponseMessage from, HttpResponse to)
    {
        // Connection-level headers and server are skipped. Everything else, including content
        // headers, is copied.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "transfer-encoding", "connection", "keep-alive", "server"
        };

        foreach (var header in from.Headers)
        {
            if (skip.Contains(header.Key)) continue;
            // Each header name overwrites any value already set on the response, keeping all of
            // the upstream values for that name.
            to.Headers[header.Key] = header.Value.ToArray();
        }
        foreach (var header in from.Content.Headers)
        {
            if (skip.Contains(header.Key)) continue;
            to.Headers[header.Key] = header.Value.ToArray();
        }
    }
}
