/*
 * Imports subagent transcripts, stored as JSONL files under the .claude/projects directory in the
 * user's home, into the database as child chats of the chat whose SessionId matches the
 * transcript's sessionId. DetectProjectFolder finds and caches one project folder.
 * DiscoverAgentFiles lists the agent files in it, ParseAgentFileHeader reads their identity and
 * token totals, and ParseAgentMessages turns their lines into ChatMessage entities. RunImportAsync
 * and ImportSingleAgentFile then store sub-chats with per-message costs from PricingService and
 * ask ChatService to refresh the parent's agentic stats. ImportNewMessages, BackfillTokens and
 * BackfillAllSubagentTokens re-parse the same file and pair messages with stored ones purely by
 * position after sorting by CreatedAt, so parsing has to give the same messages in the same order
 * each time. RunDryRun walks the same path and writes only a text report.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Agent.Data;
using Agent.Data.NHibernate;

namespace Agent.Services;

/// <summary>
/// Each database method opens its own DI scope and disposes it on return, so a Chat returned by
/// FindParentChat or FindExistingSubChat outlives the scope that loaded it. Writes happen in a
/// fresh scope of their own.
/// </summary>
public class SubagentImportService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SubagentImportService> _logger;
    private readonly PricingService _pricingService;
    /// <summary>
    /// Set the first time detection succeeds and never cleared in this class, so the folder stays
    /// fixed for the life of the instance. A failed detection stores nothing, so later calls scan
    /// again.
    /// </summary>
    private string? _cachedProjectFolder;
    /// <summary>
    /// Guards only the read and the write of the cached path; the directory scan and the database
    /// query run outside the lock.
    /// </summary>
    private readonly System.Threading.Lock _cacheLock = new();

    public SubagentImportService(
        IServiceScopeFactory scopeFactory,
        ILogger<SubagentImportService> logger,
        PricingService pricingService
    )
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _pricingService = pricingService;
    }

    /// <summary>
    /// Get the base Claude projects directory (~/.claude/projects/)
    /// </summary>
    public string GetClaudeProjectsPath()
    {
        // The path is built even when the directory does not exist; callers check Directory.Exists
        // themselves.
        var userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(userHome, ".claude", "projects");
    }

    /// <summary>
    /// Detect the correct project folder by finding one that contains session files
    /// for recent chats.
    /// </summary>
    public string? DetectProjectFolder()
    {
        // Fast path: once a folder has been cached, no disk or database access happens.
        lock (_cacheLock)
        {
            if (_cachedProjectFolder != null)
                return _cachedProjectFolder;
        }

        var projectsPath = GetClaudeProjectsPath();
        // A missing projects directory returns null without caching, so detection is retried on
        // the next call.
        if (!Directory.Exists(projectsPath))
            return null;

        // Discover all project folders
        var projectFolders = DiscoverProjectFolders();
        if (projectFolders.Count == 0)
            return null;

        // Get session IDs from the DB (recent chats)
        var sessionIds = GetRecentChatSessionIds(10);
        // With no root chat carrying a session ID there is nothing to match a transcript against,
        // so detection fails.
        if (sessionIds.Count == 0)
            return null;

        // Find the first project folder that contains a recent session
        string? bestFolder = null;

        // Sessions are tried newest first and folders in the order Directory.GetDirectories
        // returns them; the first folder holding <sessionId>.jsonl wins. For example, if the
        // newest session has no transcript in any folder, the second-newest session decides.
        foreach (var sessionId in sessionIds)
        {
            foreach (var folder in projectFolders)
            {
                if (File.Exists(Path.Combine(folder, sessionId + ".jsonl")))
                {
                    bestFolder = folder;
                    break;
                }
            }

            // Ends the outer loop too, so later, older sessions cannot override the first match.
            if (bestFolder != null)
                break;
        }

        // None of the ten sessions has a transcript here, so null is returned and nothing is
        // cached.
        if (bestFolder == null)
            return null;

        lock (_cacheLock)
        {
            _cachedProjectFolder = bestFolder;
        }
        _logger.LogInformation("Detected Claude project folder: {Path}", bestFolder);
        return bestFolder;
    }

    private List<string> GetRecentChatSessionIds(int limit)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        // Only root chats (ParentChat null) with a session ID count, ordered by UpdatedAt
        // descending, so the most recently active conversations are matched first.
        return db.ChatsNoCache
            .Where(c => c.SessionId != null && c.ParentChat == null)
            .OrderByDescending(c => c.UpdatedAt)
            .Select(c => c.SessionId!)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Returns the subdirectory name corresponding to a working directory path.
    /// E.g. "/home/user/code/project" -> "home-user-code-project"
    /// </summary>
    public string GetProjectFolderName(string workingDirectory)
    {
        // Each slash becomes a dash and only leading and trailing dashes are trimmed. For example
        // "/srv/app/" becomes "-srv-app-" and then "srv-app". Other characters pass through
        // unchanged.
        return workingDirectory.Replace("/", "-").Trim('-');
    }

    /// <summary>
    /// Discover all agent-*.jsonl files under a project folder.
    /// Searches both root level and subagents/ subdirectories.
    /// </summary>
    public List<string> DiscoverAgentFiles(string projectFolder)
    {
        // A missing folder gives an empty list rather than an exception.
        var result = new List<string>();
        if (!Directory.Exists(projectFolder))
            return result;

        // Root-level agent-*.jsonl
        foreach (var file in Directory.GetFiles(projectFolder, "agent-*.jsonl"))
        {
            // Root-level files come first in the result, then files from each subdirectory in
            // enumeration order.
            result.Add(file);
        }

        // Files in session subdirectories: <sessionId>/subagents/agent-*.jsonl
        foreach (var subDir in Directory.GetDirectories(projectFolder))
        {
            // Every immediate subdirectory is checked for a subagents folder, whatever its name.
            // Deeper nesting is not searched.
            var subagentsPath = Path.Combine(subDir, "subagents");
            if (Directory.Exists(subagentsPath))
            {
                foreach (var file in Directory.GetFiles(subagentsPath, "agent-*.jsonl"))
                {
                    result.Add(file);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Parse the .meta.json sidecar file for an agent file.
    /// Contains agentType, description, and toolUseId.
    /// </summary>
    public AgentFileMeta? ParseAgentMetaFile(string agentFilePath)
    {
        // Path.ChangeExtension swaps only the last extension, so "agent-x1.jsonl" maps to
        // "agent-x1.meta.json" in the same directory.
        var metaPath = Path.ChangeExtension(agentFilePath, ".meta.json");
        if (!File.Exists(metaPath))
            return null;

        // Any failure while reading or parsing is logged at debug level and returns null, which
        // callers treat the same as a missing sidecar. This includes a property that is not a
        // string, since GetString then throws.
        try
        {
            var content = File.ReadAllText(metaPath);
            var json = JsonSerializer.Deserialize<JsonElement>(content);

            // Each field is null when its property is absent, so a sidecar holding only agentType
            // still yields an object with a null Description.
            return new AgentFileMeta
            {
                AgentType = json.TryGetProperty("agentType", out var at)
                    ? at.GetString()
                    : null,
                Description = json.TryGetProperty("description", out var d)
                    ? d.GetString()
                    : null,
                ToolUseId = json.TryGetProperty("toolUseId", out var tuid)
                    ? tuid.GetString()
                    : null,
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse agent meta file {Path}", metaPath);
            return null;
        }
    }

    /// <summary>
    /// Resolve the project folder from an agent file's directory.
    /// If the file is in a "subagents" subdirectory, go up two levels:
    /// subagents/ -> sessionId/ -> project folder.
    /// </summary>
    private string ResolveProjectFolder(string agentFileDir)
    {
        // Example: ".../proj/sess1/subagents" resolves to ".../proj". Any other directory is
        // returned unchanged, because root-level agent files already sit in the project folder.
        // The Parent.Parent check keeps very shallow paths from throwing.
        var dirInfo = new DirectoryInfo(agentFileDir);
        if (dirInfo.Name == "subagents" && dirInfo.Parent?.Parent != null)
        {
            return dirInfo.Parent.Parent.FullName;
        }
        return agentFileDir;
    }

    /// <summary>
    /// Scan ~/.claude/projects/ for ALL project subdirectories.
    /// </summary>
    public List<string> DiscoverProjectFolders()
    {
        // Only immediate subdirectories are returned, with no filter on their contents.
        var projectsPath = GetClaudeProjectsPath();
        var result = new List<string>();
        if (!Directory.Exists(projectsPath))
            return result;

        foreach (var dir in Directory.GetDirectories(projectsPath))
        {
            result.Add(dir);
        }

        return result;
    }

    /// <summary>
    /// Read first line of agent file to get sessionId and metadata, then count lines.
    /// Deduplicates token counting by message.id (same API call = same tokens).
    /// </summary>
    public AgentFileHeader? ParseAgentFileHeader(string filePath)
    {
        // Any exception while opening or reading the file is logged as a warning and returns null.
        // Importers count a null header as a skipped file.
        try
        {
            var fileInfo = new FileInfo(filePath);
            // The creation time is kept as the fallback timestamp for lines that carry none and
            // for empty transcripts.
            var fileCreationTimeUtc = fileInfo.CreationTimeUtc;

            using var reader = new StreamReader(filePath);
            var firstLine = reader.ReadLine();
            // An empty first line yields no header, so such a file is never imported.
            if (string.IsNullOrEmpty(firstLine))
                return null;

            // Invalid JSON on the first line throws into the outer catch and ends up as null. A
            // first line without sessionId also returns null.
            var firstJson = JsonSerializer.Deserialize<JsonElement>(firstLine);
            if (!firstJson.TryGetProperty("sessionId", out var sessionIdProp))
                return null;

            // SessionId can still be null if the property holds JSON null; callers reject null or
            // empty session IDs.
            var header = new AgentFileHeader
            {
                SessionId = sessionIdProp.GetString(),
                FileCreationTimeUtc = fileCreationTimeUtc,
                AgentId = firstJson.TryGetProperty("agentId", out var agentIdProp)
                    ? agentIdProp.GetString()
                    : null,
                Slug = firstJson.TryGetProperty("slug", out var slugProp)
                    && slugProp.ValueKind != JsonValueKind.Null
                    ? slugProp.GetString()
                    : null,
                Timestamp = firstJson.TryGetProperty("timestamp", out var tsProp)
                    ? tsProp.GetString()
                    : null,
            };

            // Count remaining lines; extract tokens from usage objects
            long inputTokens = 0,
                outputTokens = 0,
                cacheWriteTokens = 0,
                cacheReadTokens = 0;
            int msgCount = 0;
            // The first line has already been consumed, so it adds to neither this set nor the
            // token totals; only the lines that follow are examined.
            var seenMessageIds = new HashSet<string>();

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Counted before the dedup check, so MessageCount is the number of physical lines,
                // including duplicates, blank lines and unparseable lines. It is not the number of
                // messages that will be imported.
                msgCount++;

                // Deduplicate by message.id to avoid counting the same API call multiple times
                try
                {
                    var lineJson = JsonSerializer.Deserialize<JsonElement>(line);
                    if (
                        lineJson.TryGetProperty("message", out var msgProp)
                        && msgProp.TryGetProperty("id", out var idProp)
                    )
                    {
                        var msgId = idProp.GetString();
                        // HashSet.Add returns false on a repeat. Example: three lines that share
                        // message.id "m1" add usage once, from the first of them. Lines without an
                        // id, or lines that fail to parse, are always summed.
                        if (msgId != null && !seenMessageIds.Add(msgId))
                        {
                            continue; // Already counted this API call
                        }
                    }
                }
                catch { }

                // The line is parsed a second time here; an unparseable line contributes zeros
                // instead of failing the header.
                var (i, o, cw, cr) = ExtractTokensFromLine(line);
                inputTokens += i;
                outputTokens += o;
                cacheWriteTokens += cw;
                cacheReadTokens += cr;
            }

            // Example: a first line plus five more lines gives MessageCount 6, even if two of the
            // five shared an id and only four added tokens.
            header.MessageCount = msgCount + 1; // +1 for first line
            header.TotalInputTokens = inputTokens;
            header.TotalOutputTokens = outputTokens;
            header.TotalCacheWriteTokens = cacheWriteTokens;
            header.TotalCacheReadTokens = cacheReadTokens;

            return header;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to parse agent file header: {FilePath}",
                filePath
            );
            return null;
        }
    }

    /// <summary>
    /// Extract token counts from a single JSONL line (JsonObject format).
    /// </summary>
    public (
        long InputTokens,
        long OutputTokens,
        long CacheWriteTokens,
        long CacheReadTokens
    ) ExtractTokensFromLine(string line)
    {
        try
        {
            // Any exception returns zeros for the whole line. This covers invalid JSON, a root
            // that is not an object, and a usage field that is not an integer thrown from
            // ExtractTokensFromUsage.
            var json = JsonSerializer.Deserialize<JsonElement>(line);

            // Assistant messages: message.usage
            if (
                json.TryGetProperty("message", out var message)
                && message.TryGetProperty("usage", out var usage)
            )
            {
                // message.usage is checked first, so when a line has both, the nested usage wins
                // and the top-level one is ignored.
                return ExtractTokensFromUsage(usage);
            }

            // System messages: usage (rare)
            if (json.TryGetProperty("usage", out var topUsage))
            {
                return ExtractTokensFromUsage(topUsage);
            }
        }
        catch
        {
            // Not parseable - skip
        }

        return (0, 0, 0, 0);
    }

    /// <summary>
    /// Extract token values from a usage JsonElement.
    /// </summary>
    public (
        long InputTokens,
        long OutputTokens,
        long CacheWriteTokens,
        long CacheReadTokens
    ) ExtractTokensFromUsage(JsonElement usageElement)
    {
        // Absent fields stay zero. GetInt64 throws on a value that is null, fractional or not a
        // number, and nothing here catches it, so direct callers must handle the exception.
        // ExtractTokensFromLine does.
        long input = 0,
            output = 0,
            cacheWrite = 0,
            cacheRead = 0;
        if (usageElement.TryGetProperty("input_tokens", out var iProp))
            input = iProp.GetInt64();
        if (usageElement.TryGetProperty("output_tokens", out var oProp))
            output = oProp.GetInt64();
        // cache_creation_input_tokens maps to the cache-write count and cache_read_input_tokens to
        // the cache-read count; every total in this class uses that pairing.
        if (usageElement.TryGetProperty("cache_creation_input_tokens", out var cwProp))
            cacheWrite = cwProp.GetInt64();
        if (usageElement.TryGetProperty("cache_read_input_tokens", out var crProp))
            cacheRead = crProp.GetInt64();
        return (input, output, cacheWrite, cacheRead);
    }

    /// <summary>
    /// Find the parent chat by session ID.
    /// </summary>
    public Chat? FindParentChat(string sessionId)
    {
        // An empty ID returns null without touching the database.
        if (string.IsNullOrEmpty(sessionId))
            return null;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        // Any chat with this SessionId matches, not only root chats. Sub-chats created here have a
        // null SessionId, so they can never match. With several matches, FirstOrDefault has no
        // ordering to pick between them.
        return db.ChatsNoCache.FirstOrDefault(c => c.SessionId == sessionId);
    }

    /// <summary>
    /// Extract description from meta file, first user message, or parent session's Task tool call.
    /// </summary>
    public string? ExtractDescriptionFromParent(
        string parentSessionId,
        string? agentId,
        string agentFileDir,
        string? agentFilePath = null
    )
    {
        // 1. Try .meta.json sidecar file (most reliable)
        if (!string.IsNullOrEmpty(agentFilePath))
        {
            // A sidecar description that is present but empty is still returned and stops the
            // fallbacks; the sub-chat title then becomes "Warmup" because callers test for empty.
            var meta = ParseAgentMetaFile(agentFilePath);
            if (meta?.Description != null)
                return meta.Description;
        }

        // 2. Try first user message in the agent file
        if (!string.IsNullOrEmpty(agentFilePath))
        {
            // Returns the first line's message content only when it is a plain string, truncated
            // to 255 characters.
            var firstUserMessage = ExtractFirstUserMessage(agentFilePath);
            if (!string.IsNullOrEmpty(firstUserMessage))
                return firstUserMessage;
        }

        // 3. Fall back to searching parent session's Task tool call
        return ExtractTaskDescriptionFromParent(parentSessionId, agentId, agentFileDir);
    }

    /// <summary>
    /// Search parent session for a Task/Agent tool_use and return its description.
    /// </summary>
    private string? ExtractTaskDescriptionFromParent(
        string parentSessionId,
        string? agentId,
        string agentFileDir
    )
    {
        // agentId only gates the search. The scan below returns the description of the first Task
        // or Agent tool_use found in the parent transcript, without comparing that call to this
        // agent.
        if (string.IsNullOrEmpty(parentSessionId) || string.IsNullOrEmpty(agentId))
            return null;

        try
        {
            var projectFolder = ResolveProjectFolder(agentFileDir);
            // The parent transcript is <projectFolder>/<parentSessionId>.jsonl in the folder
            // resolved from the agent file's own location.
            var parentFilePath = Path.Combine(projectFolder, parentSessionId + ".jsonl");

            if (!File.Exists(parentFilePath))
                return null;

            // File.ReadLines streams the file lazily, so the scan stops at the first match. Bad
            // lines are skipped by the inner catch; I/O failures reach the outer catch and are
            // logged.
            foreach (var line in File.ReadLines(parentFilePath))
            {
                try
                {
                    var json = JsonSerializer.Deserialize<JsonElement>(line);
                    if (
                        json.TryGetProperty("type", out var t)
                        && t.GetString() == "assistant"
                        && json.TryGetProperty("message", out var msg)
                        && msg.TryGetProperty("content", out var content)
                    )
                    {
                        // EnumerateArray throws when content is a string; the inner catch then
                        // skips that line.
                        foreach (var block in content.EnumerateArray())
                        {
                            if (
                                block.TryGetProperty("type", out var bt)
                                && bt.GetString() == "tool_use"
                                && block.TryGetProperty("name", out var tn)
                            )
                            {
                                // Match both "Task" (old) and "Agent" (v2.1.63+)
                                if (
                                    tn.GetString() == "Task" || tn.GetString() == "Agent"
                                )
                                {
                                    if (
                                        block.TryGetProperty("input", out var input)
                                        && input.TryGetProperty(
                                            "description",
                                            out var desc
                                        )
                                    )
                                    {
                                        var description = desc.GetString();
                                        // Empty or null descriptions are passed over and the scan
                                        // goes on to later tool calls.
                                        if (!string.IsNullOrEmpty(description))
                                            return description;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Skip unparseable lines
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to extract description from parent session {SessionId}",
                parentSessionId
            );
        }

        // Reached when nothing matched or on an I/O failure; callers fall back to the "Warmup"
        // title.
        return null;
    }

    /// <summary>
    /// Get first user message content from an agent JSONL file (up to 255 chars for title).
    /// </summary>
    private string? ExtractFirstUserMessage(string agentFilePath)
    {
        try
        {
            // Only the first line is read and its type is not checked, so whatever message.content
            // it holds is used when it is a string.
            using var reader = new StreamReader(agentFilePath);
            var firstLine = reader.ReadLine();
            if (string.IsNullOrEmpty(firstLine))
                return null;

            var firstJson = JsonSerializer.Deserialize<JsonElement>(firstLine);
            // Array content, such as blocks or tool results, yields null here and sends the caller
            // to the parent-session fallback.
            if (
                firstJson.TryGetProperty("message", out var message)
                && message.TryGetProperty("content", out var content)
            )
            {
                // Only plain string content is used
                var text =
                    content.ValueKind == JsonValueKind.String
                        ? content.GetString()
                        : null;

                // Example: a 300-character prompt returns its first 255 characters; a 40-character
                // prompt is returned whole.
                if (!string.IsNullOrEmpty(text))
                {
                    // Truncate to 255 chars for title fallback
                    return text.Length > 255 ? text.Substring(0, 255) : text;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level only, since this is just one of several
            // fallbacks.
            _logger.LogDebug(
                ex,
                "Failed to extract first user message from agent file {FilePath}",
                agentFilePath
            );
        }

        return null;
    }

    /// <summary>
    /// Stream through file line-by-line, parse messages, track tool calls.
    /// </summary>
    public List<ChatMessage> ParseAgentMessages(
        string filePath,
        int chatId,
        DateTime? fallbackTime = null
    )
    {
        // The result keeps file order, not time order; every caller sorts by CreatedAt before
        // using positions.
        var messages = new List<ChatMessage>();

        try
        {
            // The whole file is read at once. If that fails, the outer catch logs an error and an
            // empty list is returned.
            var lines = File.ReadAllLines(filePath);
            // Carries across lines: each tool result is labelled with the most recent tool_use
            // seen earlier in the file, not matched by tool_use_id. Example: Read then Bash in one
            // assistant line means the next results are all labelled Bash.
            string? lastToolUseName = null;
            // Lines that repeat an assistant message.id still produce their tool_use and output
            // messages, but only the first sighting of an id carries tokens, so each API response
            // is priced once.
            var seenAssistantMsgIds = new HashSet<string>();
            // Callers that pass nothing get the file's last-write time. The import paths pass the
            // creation time so that re-parses assign the same CreatedAt.
            var effectiveFallback =
                fallbackTime ?? new FileInfo(filePath).LastWriteTimeUtc;

            foreach (var line in lines)
            {
                try
                {
                    // Each line is parsed in its own try; a bad line is logged at debug level and
                    // skipped. Messages already added from earlier lines, or from earlier blocks
                    // of the same line, are kept.
                    var json = JsonSerializer.Deserialize<JsonElement>(line);

                    var messageType = json.TryGetProperty("type", out var typeProp)
                        ? typeProp.GetString()
                        : null;

                    // queue-operation lines produce no message.
                    if (messageType == "queue-operation")
                        continue;

                    if (
                        messageType == "user"
                        && json.TryGetProperty("message", out var userMessage)
                    )
                    {
                        // User messages can be strings or arrays (containing tool_result)
                        if (!userMessage.TryGetProperty("content", out var content))
                            continue;

                        // Array content yields messages only for tool_result blocks, and string
                        // content only when it is non-empty. An array of text blocks therefore
                        // produces nothing.
                        var hasToolResults = false;
                        if (content.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in content.EnumerateArray())
                            {
                                if (
                                    item.TryGetProperty("type", out var itemType)
                                    && itemType.GetString() == "tool_result"
                                )
                                {
                                    hasToolResults = true;
                                    // Parse as toolResult; the last tool name decides whether
                                    // Read/Edit tool results are hidden
                                    var toolResultMsg = ParseToolResult(
                                        item,
                                        lastToolUseName,
                                        line,
                                        chatId,
                                        json.TryGetProperty("timestamp", out var trTsProp)
                                            ? ParseTimestamp(trTsProp.GetString(), effectiveFallback)
                                            : effectiveFallback
                                    );
                                    // The tool result gets the line's own timestamp when present;
                                    // otherwise it gets the fallback.
                                    if (toolResultMsg != null)
                                    {
                                        messages.Add(toolResultMsg);
                                    }
                                }
                            }
                        }
                        // The hasToolResults check is redundant with the kind check, since string
                        // content never holds tool results, but the kind check is what limits
                        // userInput to plain strings.
                        if (!hasToolResults && content.ValueKind == JsonValueKind.String)
                        {
                            var userText = content.GetString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(userText))
                            {
                                var ts = json.TryGetProperty("timestamp", out var tsProp)
                                    ? ParseTimestamp(tsProp.GetString(), effectiveFallback)
                                    : effectiveFallback;
                                // User input carries no token fields, so it never adds to cost or
                                // totals.
                                messages.Add(
                                    new ChatMessage
                                    {
                                        ChatId = chatId,
                                        Role = "user",
                                        MessageType = "userInput",
                                        Content = new UserInputMessageContent
                                        {
                                            Text = userText,
                                        },
                                        SessionId = null,
                                        Raw = line,
                                        CreatedAt = ts,
                                    }
                                );
                            }
                        }
                    }
                    else if (
                        messageType == "assistant"
                        && json.TryGetProperty("message", out var assistantMessage)
                    )
                    {
                        // Lines whose stop_reason is the literal string "None" are dropped
                        // entirely, tool_use blocks included. A JSON null stop_reason is not a
                        // string and passes.
                        if (
                            assistantMessage.TryGetProperty("stop_reason", out var sr)
                            && sr.ValueKind == JsonValueKind.String
                            && sr.GetString() == "None"
                        )
                        {
                            continue;
                        }

                        var assistantMsgId = assistantMessage.TryGetProperty(
                            "id",
                            out var aidEl
                        )
                            ? aidEl.GetString()
                            : null;
                        // An assistant line without an id never counts as new, so it carries no
                        // tokens at all.
                        var isNewAssistantMessage =
                            assistantMsgId != null && seenAssistantMsgIds.Add(assistantMsgId);

                        // Re-parses the line; the usage is read for every line but only applied
                        // below when the id is new.
                        var (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens) =
                            ExtractTokensFromLine(line);

                        var assistantTs = json.TryGetProperty("timestamp", out var atsProp)
                            ? ParseTimestamp(atsProp.GetString(), effectiveFallback)
                            : effectiveFallback;

                        // A string content value makes EnumerateArray throw, and the per-line
                        // catch drops the line.
                        if (
                            assistantMessage.TryGetProperty("content", out var content)
                        )
                        {
                            var hasTextContent = false;
                            ChatMessage? lastToolUseMsg = null;
                            foreach (var item in content.EnumerateArray())
                            {
                                if (item.TryGetProperty("type", out var itemType))
                                {
                                    // Only text, thinking and tool_use blocks are used; any other
                                    // block type is ignored.
                                    switch (itemType.GetString())
                                    {
                                        case "text":
                                        case "thinking":
                                            hasTextContent = true;
                                            break;
                                        case "tool_use":
                                            // A missing name becomes an empty string, which also
                                            // replaces lastToolUseName for the results that
                                            // follow.
                                            var toolName = item.TryGetProperty("name", out var tn)
                                                ? tn.GetString()
                                                : string.Empty;
                                            // A missing input is treated as an empty JSON object.
                                            var inputRaw = item.TryGetProperty("input", out var inp)
                                                ? inp.GetRawText()
                                                : "{}";
                                            var toolUseId = item.TryGetProperty("id", out var tid)
                                                ? tid.GetString()
                                                : string.Empty;
                                            var toolInput = ParseToolInput(inputRaw);
                                            var toolUseContent = new ToolUseContent
                                            {
                                                Name = toolName,
                                                Input = toolInput,
                                                ToolUseId = toolUseId,
                                            };
                                            // Updated as each tool_use is read, so with several
                                            // calls in one line the last name applies to the
                                            // results that follow.
                                            lastToolUseName = toolName;

                                            // Tool-use messages start with zero tokens; the block
                                            // below may assign the line's usage to the last of
                                            // them.
                                            var toolUseMsg = new ChatMessage
                                            {
                                                ChatId = chatId,
                                                Role = "assistant",
                                                MessageType = "toolUse",
                                                Content = toolUseContent,
                                                ToolCalls = toolName,
                                                SessionId = null,
                                                Raw = line,
                                                CreatedAt = assistantTs,
                                                InputTokens = 0,
                                                OutputTokens = 0,
                                            };
                                            messages.Add(toolUseMsg);
                                            lastToolUseMsg = toolUseMsg;
                                            break;
                                    }
                                }
                            }

                            // Put tokens on the last toolUse message if no text content
                            if (!hasTextContent && lastToolUseMsg != null && isNewAssistantMessage)
                            {
                                // Tokens go on the last tool_use only when the line has no text or
                                // thinking and its id is new. Example: a new-id line with two
                                // tool_use blocks and no text gives tokens only to the second. A
                                // line that also has text gives both tool_use messages zero
                                // tokens.
                                lastToolUseMsg.InputTokens = (int)inputTokens;
                                lastToolUseMsg.OutputTokens = (int)outputTokens;
                                lastToolUseMsg.CacheWriteTokens = (int)cacheWriteTokens;
                                lastToolUseMsg.CacheReadTokens = (int)cacheReadTokens;
                            }

                            // Add assistant text/thinking message
                            if (hasTextContent)
                            {
                                // Second pass over the same blocks. Repeated text or thinking
                                // blocks overwrite one another, so the last of each wins. A text
                                // block without "text" makes GetProperty throw; the line is then
                                // dropped, but tool_use messages already added stay.
                                var assistantContent = new AssistantMessageContent();
                                foreach (var item in content.EnumerateArray())
                                {
                                    if (item.TryGetProperty("type", out var itemType))
                                    {
                                        var typeStr = itemType.GetString();
                                        if (typeStr == "text")
                                        {
                                            assistantContent.Content =
                                                item.GetProperty("text").GetString()
                                                ?? string.Empty;
                                        }
                                        else if (typeStr == "thinking")
                                        {
                                            assistantContent.Thinking = item.GetProperty(
                                                    "thinking"
                                                )
                                                .GetString();
                                        }
                                    }
                                }

                                // With both fields empty no output message is created. Because
                                // hasTextContent was true, the tool_use branch above did not take
                                // the tokens either, so that line's usage is stored on no message.
                                if (
                                    !string.IsNullOrEmpty(assistantContent.Content)
                                    || !string.IsNullOrEmpty(assistantContent.Thinking)
                                )
                                {
                                    // Carries the line's usage only on the first sighting of its
                                    // id; repeats get zero so the totals are not doubled.
                                    var assistantMsg = new ChatMessage
                                    {
                                        ChatId = chatId,
                                        Role = "assistant",
                                        MessageType = "output",
                                        Content = assistantContent,
                                        SessionId = null,
                                        Raw = line,
                                        CreatedAt = assistantTs,
                                        InputTokens = isNewAssistantMessage ? (int)inputTokens : 0,
                                        OutputTokens = isNewAssistantMessage ? (int)outputTokens : 0,
                                        CacheWriteTokens = isNewAssistantMessage ? (int)cacheWriteTokens : 0,
                                        CacheReadTokens = isNewAssistantMessage ? (int)cacheReadTokens : 0,
                                    };
                                    messages.Add(assistantMsg);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(
                        ex,
                        "Failed to parse line in agent file {FilePath}",
                        filePath
                    );
                }
            }
        }
        catch (Exception ex)
        {
            // Reached only when the file itself cannot be read; per-line failures are handled
            // inside the loop.
            _logger.LogError(
                ex,
                "Failed to parse agent file {FilePath}",
                filePath
            );
        }

        return messages;
    }

    /// <summary>
    /// Parse tool result from user message content.
    /// </summary>
    private ChatMessage? ParseToolResult(
        JsonElement content,
        string? lastToolUseName,
        string rawJson,
        int chatId,
        DateTime? fallbackTime = null
    )
    {
        // String content is used as is. An array is reduced to its text blocks, joined with no
        // separator, so image and other blocks vanish. Any other kind is kept as raw JSON, and an
        // absent content gives an empty string.
        var contentText = content.TryGetProperty("content", out var contentProp)
            ? contentProp.ValueKind == JsonValueKind.String
                ? contentProp.GetString() ?? string.Empty
                : contentProp.ValueKind == JsonValueKind.Array
                    ? string.Join(
                        "",
                        contentProp
                            .EnumerateArray()
                            .Where(c =>
                                c.TryGetProperty("type", out var t)
                                && t.GetString() == "text"
                            )
                            .Select(c => c.TryGetProperty("text", out var tp)
                                ? tp.GetString() ?? string.Empty
                                : string.Empty)
                    )
                    : contentProp.GetRawText()
            : string.Empty;

        var toolUseId = content.TryGetProperty("tool_use_id", out var toolUseIdProp)
            ? toolUseIdProp.GetString()
            : string.Empty;
        // GetBoolean throws if is_error is not a boolean. The caller's per-line catch then drops
        // the rest of that user line, while earlier tool results from the same line stay.
        var isError =
            content.TryGetProperty("is_error", out var isErrorProp) && isErrorProp.GetBoolean();

        var shouldHide =
            (
                lastToolUseName == "Read"
                || lastToolUseName == "Edit"
                || lastToolUseName == "TodoWrite"
                || lastToolUseName == "MultiEdit"
            )
            && !isError;

        var toolResultContent = new ToolResultContent
        {
            Content = contentText,
            IsError = isError,
            ToolUseId = toolUseId,
            ToolName = lastToolUseName ?? string.Empty,
            Hidden = shouldHide,
        };

        var resultMessage = new ChatMessage
        {
            ChatId = chatId,
            Role = "assistant",
            MessageType = "toolResult",
            Content = toolResultContent,
            SessionId = null,
            Raw = rawJson,
        };
        // Tool results take the time passed in by the caller, which is the line's own timestamp
        // when it has one and the fallback time otherwise.
        resultMessage.CreatedAt = fallbackTime ?? DateTime.UtcNow;
        // Tool results never carry tokens; usage lives on the assistant lines.
        resultMessage.InputTokens = 0;
        resultMessage.OutputTokens = 0;

        return resultMessage;
    }

    /// <summary>
    /// System.Text.Json fills object-typed dictionary values with boxed JsonElement values, not CLR
    /// strings or numbers.
    /// </summary>
    private Dictionary<string, object?> ParseToolInput(string inputRaw)
    {
        try
        {
            var parsedInput = JsonSerializer.Deserialize<Dictionary<string, object?>>(
                inputRaw
            );
            // A literal JSON null deserializes to null and becomes an empty dictionary.
            return parsedInput ?? new Dictionary<string, object?>();
        }
        catch
        {
            // Input that is valid JSON but not an object, such as an array or a string, throws and
            // also becomes an empty dictionary.
            return new Dictionary<string, object?>();
        }
    }

    /// <summary>
    /// Null, empty and unparseable strings all return the fallback, so a message is never left
    /// without a time.
    /// </summary>
    private DateTime ParseTimestamp(string? timestamp, DateTime fallback)
    {
        if (string.IsNullOrEmpty(timestamp))
            return fallback;

        // AssumeUniversal treats a string with no offset as UTC, and AdjustToUniversal converts
        // offset strings; a +02:00 value is moved back two hours.
        if (
            DateTime.TryParse(
                timestamp,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed
            )
        )
        {
            // With AdjustToUniversal the kind is normally already Utc; SpecifyKind only relabels,
            // it does not shift the clock.
            return parsed.Kind != DateTimeKind.Utc
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : parsed;
        }

        return fallback;
    }

    // =============================================
    // Import Methods
    // =============================================

    /// <summary>
    /// Dry run: scan all agent files and report what would be created, without modifying the database.
    /// </summary>
    public string RunDryRun()
    {
        // Writes nothing to the database, but DetectProjectFolder may fill the folder cache, which
        // later imports reuse.
        var report = new StringBuilder();
        report.AppendLine("=== Subagent Chat Import - Dry Run ===");
        report.AppendLine($"Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
        report.AppendLine();

        // Uses the same detection as the real import, so the report covers exactly the folder an
        // import would use.
        var projectFolder = DetectProjectFolder();
        if (projectFolder == null)
        {
            report.AppendLine(
                $"ERROR: Could not detect project folder. No chats with session IDs found in DB."
            );
            return report.ToString();
        }
        report.AppendLine($"Project folder: {projectFolder}");
        report.AppendLine();

        // Discover agent files in the detected project folder
        var agentFilesByFolder = DiscoverAgentFiles(projectFolder)
            .Select(f => (File: f, Folder: projectFolder))
            .ToList();

        // Group by session ID and find parent chat
        var sessionGroups = new Dictionary<
            string,
            List<(AgentFileHeader Header, string FilePath)>
        >();
        // Counts files whose header parsed with a non-empty session ID; the rest are left out of
        // the report silently.
        int totalValid = 0;

        foreach (var (filePath, _) in agentFilesByFolder)
        {
            var header = ParseAgentFileHeader(filePath);
            if (header == null || string.IsNullOrEmpty(header.SessionId))
                continue;

            totalValid++;
            // Files are grouped by the session ID in their header, so a root-level file and a
            // subagents file of one session share a group.
            if (!sessionGroups.ContainsKey(header.SessionId))
                sessionGroups[header.SessionId] =
                    new List<(AgentFileHeader, string)>();

            sessionGroups[header.SessionId].Add((header, filePath));
        }

        int parentChatsFound = 0,
            parentChatsNotFound = 0,
            wouldCreate = 0,
            alreadyExists = 0;
        long totalMessages = 0,
            totalInputTokens = 0,
            totalOutputTokens = 0;

        // The description is computed before the parent check below, so sessions without a parent
        // chat are still read before being counted as not found.
        foreach (var (sessionId, agents) in sessionGroups)
        {
            var parentChat = FindParentChat(sessionId);

            // Get description from first agent
            var firstAgent = agents.Count > 0 ? agents[0] : default;
            // A group is created only together with its first entry, so the default tuple branch
            // is never taken in practice.
            var firstAgentDir =
                firstAgent.FilePath != null
                    ? Path.GetDirectoryName(firstAgent.FilePath)
                    : null;
            var parentDescription =
                firstAgentDir != null
                    ? ExtractDescriptionFromParent(
                        sessionId,
                        firstAgent.Header.AgentId,
                        firstAgentDir,
                        firstAgent.FilePath
                    )
                    : null;

            if (parentChat == null)
            {
                parentChatsNotFound++;
                continue;
            }

            parentChatsFound++;
            report.AppendLine($"--- Parent Chat #{parentChat.Id}: \"{parentChat.Title}\" ---");
            report.AppendLine($"  Session: {sessionId}");
            report.AppendLine($"  Subagents found: {agents.Count}");

            for (int idx = 0; idx < agents.Count; idx++)
            {
                var (agentHeader, agentFilePath) = agents[idx];
                var agentFileName = Path.GetFileName(agentFilePath);
                var fileDir = Path.GetDirectoryName(agentFilePath);

                // The first agent reuses the description computed above; the others are looked up
                // one by one with the same three-step fallback as the import.
                var agentDescription =
                    idx == 0
                        ? parentDescription
                        : ExtractDescriptionFromParent(
                            sessionId,
                            agentHeader.AgentId,
                            fileDir!,
                            agentFilePath
                        );

                // A null or empty agentId never finds an existing sub-chat, so such files are
                // always reported as WOULD CREATE.
                var existingSubChat = FindExistingSubChat(
                    parentChat.Id,
                    agentHeader.AgentId
                );

                report.AppendLine();
                report.AppendLine(
                    $"  [{idx + 1}] Agent: {agentHeader.AgentId ?? "unknown"}{(agentHeader.Slug != null ? " (" + agentHeader.Slug + ")" : "")}"
                );
                report.AppendLine($"      File: {agentFileName}");
                // "Warmup" is the same default title the import gives a sub-chat without a
                // description.
                report.AppendLine(
                    $"      Description: \"{agentDescription ?? "Warmup"}\""
                );
                // MessageCount here is the header's line count, not the number of messages
                // ParseAgentMessages would produce.
                report.AppendLine($"      Messages: {agentHeader.MessageCount}");
                report.AppendLine(
                    $"      Created: {agentHeader.Timestamp ?? "unknown"}"
                );

                if (existingSubChat != null)
                {
                    report.AppendLine(
                        $"      Status: ALREADY EXISTS (Chat #{existingSubChat.Id})"
                    );
                    alreadyExists++;
                }
                else
                {
                    report.AppendLine(
                        $"      Status: WOULD CREATE (no existing sub-chat)"
                    );
                    wouldCreate++;
                }

                report.AppendLine(
                    $"      Tokens: input={agentHeader.TotalInputTokens} output={agentHeader.TotalOutputTokens}"
                );

                // Summed for every agent of a found parent, including those reported as ALREADY
                // EXISTS, so "Total messages to import" includes files that would be skipped.
                totalMessages += agentHeader.MessageCount;
                totalInputTokens += agentHeader.TotalInputTokens;
                totalOutputTokens += agentHeader.TotalOutputTokens;
            }

            report.AppendLine();
        }

        // Summary
        report.AppendLine("=== Summary ===");
        report.AppendLine($"Total agent files scanned: {agentFilesByFolder.Count}");
        report.AppendLine($"Agent files with valid session: {totalValid}");
        // Counts distinct session IDs, including sessions whose parent chat was not found.
        report.AppendLine($"Parent chats with agents: {sessionGroups.Count}");
        report.AppendLine($"Parent chats found in DB: {parentChatsFound}");
        report.AppendLine($"Parent chats NOT found in DB: {parentChatsNotFound}");
        report.AppendLine($"Sub-chats to create: {wouldCreate}");
        report.AppendLine($"Sub-chats already exist: {alreadyExists}");
        report.AppendLine($"Total messages to import: {totalMessages}");
        report.AppendLine($"Total input tokens: {totalInputTokens}");
        report.AppendLine($"Total output tokens: {totalOutputTokens}");

        return report.ToString();
    }

    /// <summary>
    /// Check if a sub-chat already exists for this agent under the given parent id + agentId.
    /// </summary>
    public Chat? FindExistingSubChat(int parentChatId, string? agentId)
    {
        if (string.IsNullOrEmpty(agentId))
            return null;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        return db.ChatsNoCache.FirstOrDefault(c =>
            c.ParentChat != null && c.ParentChat.Id == parentChatId && c.AgentId == agentId
        );
    }

    /// <summary>
    /// Run actual import: scan all agent files and create sub-chats for them.
    /// </summary>
    public Task<ImportResult> RunImportAsync(
        int maxCount = int.MaxValue,
        IProgress<ImportProgress>? progress = null
    )
    {
        // All work runs synchronously on the calling thread; the Task is already completed when
        // returned.
        var result = new ImportResult();

        // Without a detected folder an empty result is returned, with TotalFilesScanned left at
        // zero.
        var projectFolder = DetectProjectFolder();
        if (projectFolder == null)
        {
            _logger.LogError("Could not detect project folder for import");
            return Task.FromResult(result);
        }

        var agentFilePaths = DiscoverAgentFiles(projectFolder);
        var totalFiles = agentFilePaths.Count;
        result.TotalFilesScanned = totalFiles;

        // Process files one at a time
        for (var fileIdx = 0; fileIdx < agentFilePaths.Count; fileIdx++)
        {
            // Checked before each file, so LimitedByMax is set only when files remain after the
            // cap. Example: maxCount 2 with five files stops after the second creation and sets
            // the flag; if the second creation used the last file, the flag stays false.
            if (result.Created >= maxCount)
            {
                result.LimitedByMax = true;
                break;
            }
            var agentFilePath = agentFilePaths[fileIdx];
            try
            {
                var agentHeader = ParseAgentFileHeader(agentFilePath);
                // Unreadable files and files without a session ID count as skipped, not as errors.
                if (agentHeader == null || string.IsNullOrEmpty(agentHeader.SessionId))
                {
                    result.SkippedFiles++;
                    continue;
                }

                var parentChat = FindParentChat(agentHeader.SessionId);
                if (parentChat == null)
                {
                    result.ParentNotFound++;
                    continue;
                }

                // The check on parent plus agentId keeps reruns from duplicating sub-chats. A file
                // whose header has no agentId is never matched, so it is imported again on each
                // run.
                var existingSubChat = FindExistingSubChat(parentChat.Id, agentHeader.AgentId);
                if (existingSubChat != null)
                {
                    result.AlreadyExists++;
                    continue;
                }

                var agentFileDir = Path.GetDirectoryName(agentFilePath);
                var description = ExtractDescriptionFromParent(
                    agentHeader.SessionId,
                    agentHeader.AgentId,
                    agentFileDir!,
                    agentFilePath
                );

                // Parse messages (pass fallback time so messages get the agent file's timestamp)
                var agentMessages = ParseAgentMessages(
                    agentFilePath,
                    0, // Placeholder, will be set after creating sub-chat
                    agentHeader.FileCreationTimeUtc
                );

                // Sort by timestamp and calculate processing times (consecutive message time gaps)
                var sortedMessages = agentMessages.OrderBy(m => m.CreatedAt).ToList();
                // Each message's ProcessingTimeMs is the gap to the next one in time order, and
                // the last keeps its default. Example: messages at t, t+1.5s and t+4s get 1500,
                // 2500 and nothing.
                for (int i = 0; i < sortedMessages.Count; i++)
                {
                    if (i < sortedMessages.Count - 1)
                    {
                        var timeSpan =
                            sortedMessages[i + 1].CreatedAt - sortedMessages[i].CreatedAt;
                        sortedMessages[i].ProcessingTimeMs = (int)timeSpan.TotalMilliseconds;
                    }
                }

                // Calculate per-message costs
                foreach (var msg in sortedMessages)
                {
                    // Only messages with some tokens get a cost; tool results and user input stay
                    // at zero.
                    if (msg.InputTokens > 0 || msg.OutputTokens > 0 || msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0)
                    {
                        var breakdown = CalculateCostBreakdownFromTokens(
                            msg.InputTokens,
                            msg.OutputTokens,
                            msg.CacheWriteTokens,
                            msg.CacheReadTokens
                        );
                        msg.Cost = breakdown.TotalCost;
                    }
                }

                // Determine times from sorted messages
                DateTime startTime,
                    endTime;
                // A sub-chat's time span is the span of its messages in sorted order.
                if (sortedMessages.Count > 0)
                {
                    startTime = sortedMessages.First().CreatedAt;
                    endTime = sortedMessages.Last().CreatedAt;
                }
                else
                {
                    // With no parsed messages the start comes from the header's timestamp, falling
                    // back to file creation time, and the end is always the creation time.
                    startTime = !string.IsNullOrEmpty(agentHeader.Timestamp)
                        ? ParseTimestamp(agentHeader.Timestamp, agentHeader.FileCreationTimeUtc)
                        : agentHeader.FileCreationTimeUtc;
                    endTime = agentHeader.FileCreationTimeUtc;
                }

                // Total processing time = first to last message
                long totalProcessingTimeMs = 0;
                // One message gives no span, so the total stays zero.
                if (sortedMessages.Count >= 2)
                {
                    totalProcessingTimeMs = (long)(endTime - startTime).TotalMilliseconds;
                }

                // Aggregate cost from per-message costs
                long totalInputTokens = 0,
                    totalOutputTokens = 0,
                    totalCacheWriteTokens = 0,
                    totalCacheReadTokens = 0;
                double totalCost = 0,
                    totalInputCost = 0,
                    totalOutputCost = 0,
                    totalCacheWriteCost = 0,
                    totalCacheReadCost = 0;

                foreach (var msg in sortedMessages)
                {
                    totalInputTokens += msg.InputTokens;
                    totalOutputTokens += msg.OutputTokens;
                    totalCacheWriteTokens += msg.CacheWriteTokens;
                    totalCacheReadTokens += msg.CacheReadTokens;
                    totalCost += msg.Cost;

                    // The per-category breakdown is not stored on messages, so it is recomputed
                    // here from each costed message's tokens and summed.
                    if (msg.Cost > 0)
                    {
                        // Recalculate breakdown from message tokens
                        if (
                            msg.InputTokens > 0
                            || msg.OutputTokens > 0
                            || msg.CacheWriteTokens > 0
                            || msg.CacheReadTokens > 0
                        )
                        {
                            var breakdown = CalculateCostBreakdownFromTokens(
                                msg.InputTokens,
                                msg.OutputTokens,
                                msg.CacheWriteTokens,
                                msg.CacheReadTokens
                            );

                            totalInputCost += breakdown.InputCost;
                            totalOutputCost += breakdown.OutputCost;
                            totalCacheWriteCost += breakdown.CacheWriteCost;
                            totalCacheReadCost += breakdown.CacheReadCost;
                        }
                    }
                }

                // Create sub-chat entity
                var subChat = new Chat
                {
                    SessionId = null, // Sub-chats don't have session IDs
                    Title = !string.IsNullOrEmpty(description)
                        ? (description.Length > 255 ? description.Substring(0, 255) : description)
                        : "Warmup",
                    Skill = "none",
                    ParentChat = parentChat,
                    ParentChatId = parentChat.Id,
                    AgentId = agentHeader.AgentId,
                    AgentDescription = description,
                    CreatedAt = startTime,
                    UpdatedAt = endTime,
                    Messages = new List<ChatMessage>(),
                };

                // The first SaveChanges has to run before the loop, because each message copies
                // subChat.Id into ChatId. The second SaveChanges stores the messages and totals.
                using (var scope = _scopeFactory.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
                    db.Add(subChat);
                    db.SaveChanges();

                    // Add messages
                    foreach (var msg in sortedMessages)
                    {
                        msg.ChatId = subChat.Id;
                        subChat.Messages.Add(msg);
                    }

                    subChat.MessageCount = sortedMessages.Count;
                    subChat.TotalInputTokens = totalInputTokens;
                    subChat.TotalOutputTokens = totalOutputTokens;
                    subChat.TotalCacheWriteTokens = totalCacheWriteTokens;
                    subChat.TotalCacheReadTokens = totalCacheReadTokens;
                    subChat.TotalCost = totalCost;
                    subChat.TotalInputCost = totalInputCost;
                    subChat.TotalOutputCost = totalOutputCost;
                    subChat.TotalCacheWriteCost = totalCacheWriteCost;
                    subChat.TotalCacheReadCost = totalCacheReadCost;
                    subChat.TotalProcessingTimeMs = totalProcessingTimeMs;
                    // Imported sub-chats record zero prompts.
                    subChat.Prompts = 0;

                    db.SaveChanges();
                }

                // Update parent's agentic stats to include the newly created sub-chat
                try
                {
                    // A stats failure is only logged; the sub-chat is already saved and still
                    // counts as created.
                    var chatSvc = GetChatService();
                    chatSvc.UpdateAgenticStats(parentChat.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Failed to update agentic stats for parent chat {ParentChatId}",
                        parentChat.Id
                    );
                }

                result.Created++;
                // Adds the parsed message count, not the header's line count.
                result.TotalMessagesImported += agentMessages.Count;

                // Progress is reported only for created files, so CurrentFile can jump past
                // skipped files.
                if (progress != null)
                {
                    progress.Report(
                        new ImportProgress
                        {
                            CurrentFile = fileIdx + 1,
                            TotalFiles = totalFiles,
                            Created = result.Created,
                            Description =
                                $"Imported {Path.GetFileName(agentFilePath)}",
                        }
                    );
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Failed to import agent file {FilePath}",
                    agentFilePath
                );
                // Errors are counted per file and the loop goes on to the next file.
                result.Errors++;
            }
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Import a single agent file on-demand (for real-time import).
    /// If no sub-chat exists, creates one. If sub-chat exists, imports only new messages.
    /// </summary>
    /// <returns>(parentChat, subChatId, newMessageCount, totalMessageCount)</returns>
    public (
        Chat? ParentChat,
        int SubChatId,
        int NewCount,
        int TotalCount
    ) ImportSingleAgentFile(string filePath)
    {
        // Every failure path returns (null, 0, 0, 0); a null ParentChat tells the caller that
        // nothing changed.
        var agentHeader = ParseAgentFileHeader(filePath);
        if (agentHeader == null || string.IsNullOrEmpty(agentHeader.SessionId))
            return (null, 0, 0, 0);

        var parentChat = FindParentChat(agentHeader.SessionId);
        if (parentChat == null)
            return (null, 0, 0, 0);

        var agentFileDir = Path.GetDirectoryName(filePath);
        var description = ExtractDescriptionFromParent(
            agentHeader.SessionId,
            agentHeader.AgentId,
            agentFileDir!,
            filePath
        );

        // Check for existing sub-chat
        var existingSubChat = FindExistingSubChat(parentChat.Id, agentHeader.AgentId);
        // For an existing sub-chat only the tail beyond the stored count is added, and the
        // description computed above is not used.
        if (existingSubChat != null)
        {
            // Import only messages beyond those already stored, backfilling tokens if needed
            var (newCount, totalCount, backfilled) = ImportNewMessages(existingSubChat, filePath);
            // A non-null parent signals a change, from new messages or backfilled tokens; the
            // second return keeps the sub-chat id but signals no change.
            if (newCount > 0 || backfilled)
                return (parentChat, existingSubChat.Id, newCount, totalCount);
            return (null, existingSubChat.Id, 0, totalCount); // No new messages and no backfill
        }

        // Create new sub-chat
        var agentMessages = ParseAgentMessages(
            filePath,
            0,
            agentHeader.FileCreationTimeUtc
        );

        // Sort and calculate processing times
        var sortedMessages2 = agentMessages.OrderBy(m => m.CreatedAt).ToList();
        // From here on these steps repeat RunImportAsync's creation path (gaps, costs, span,
        // totals, two saves); changes to one should be made to both.
        for (int i = 0; i < sortedMessages2.Count; i++)
        {
            if (i < sortedMessages2.Count - 1)
            {
                var timeSpan = sortedMessages2[i + 1].CreatedAt - sortedMessages2[i].CreatedAt;
                sortedMessages2[i].ProcessingTimeMs = (int)timeSpan.TotalMilliseconds;
            }
        }

        // Calculate per-message costs
        foreach (var msg in sortedMessages2)
        {
            // Costs use the pricing service's default pricing, because no model is passed.
            if (msg.InputTokens > 0 || msg.OutputTokens > 0 || msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0)
            {
                var breakdown = CalculateCostBreakdownFromTokens(
                    msg.InputTokens,
                    msg.OutputTokens,
                    msg.CacheWriteTokens,
                    msg.CacheReadTokens
                );
                msg.Cost = breakdown.TotalCost;
            }
        }

        // Determine times from sorted messages
        DateTime start2,
            end2;
        // Same span rule as the bulk import: message times when there are any, header or file
        // times otherwise.
        if (sortedMessages2.Count > 0)
        {
            start2 = sortedMessages2.First().CreatedAt;
            end2 = sortedMessages2.Last().CreatedAt;
        }
        else
        {
            start2 = !string.IsNullOrEmpty(agentHeader.Timestamp)
                ? ParseTimestamp(agentHeader.Timestamp, agentHeader.FileCreationTimeUtc)
                : agentHeader.FileCreationTimeUtc;
            end2 = agentHeader.FileCreationTimeUtc;
        }

        long totalProcessingTimeMs2 = 0;
        // Needs at least two messages; one message gives zero total processing time.
        if (sortedMessages2.Count >= 2)
        {
            totalProcessingTimeMs2 = (long)(end2 - start2).TotalMilliseconds;
        }

        long totalInputTokens2 = 0,
            totalOutputTokens2 = 0,
            totalCacheWriteTokens2 = 0,
            totalCacheReadTokens2 = 0;
        double totalCost2 = 0,
            totalInputCost2 = 0,
            totalOutputCost2 = 0,
            totalCacheWriteCost2 = 0,
            totalCacheReadCost2 = 0;

        foreach (var msg in sortedMessages2)
        {
            totalInputTokens2 += msg.InputTokens;
            totalOutputTokens2 += msg.OutputTokens;
            totalCacheWriteTokens2 += msg.CacheWriteTokens;
            totalCacheReadTokens2 += msg.CacheReadTokens;
            totalCost2 += msg.Cost;

            // Per-category costs are recomputed from tokens, as in the bulk import.
            if (msg.Cost > 0)
            {
                if (
                    msg.InputTokens > 0
                    || msg.OutputTokens > 0
                    || msg.CacheWriteTokens > 0
                    || msg.CacheReadTokens > 0
                )
                {
                    var breakdown = CalculateCostBreakdownFromTokens(
                        msg.InputTokens,
                        msg.OutputTokens,
                        msg.CacheWriteTokens,
                        msg.CacheReadTokens
                    );

                    totalInputCost2 += breakdown.InputCost;
                    totalOutputCost2 += breakdown.OutputCost;
                    totalCacheWriteCost2 += breakdown.CacheWriteCost;
                    totalCacheReadCost2 += breakdown.CacheReadCost;
                }
            }
        }

        var subChat = new Chat
        {
            SessionId = null,
            Title = !string.IsNullOrEmpty(description)
                ? (description.Length > 255 ? description.Substring(0, 255) : description)
                : "Warmup",
            Skill = "none",
            ParentChat = parentChat,
            ParentChatId = parentChat.Id,
            AgentId = agentHeader.AgentId,
            AgentDescription = description,
            CreatedAt = start2,
            UpdatedAt = end2,
            Messages = new List<ChatMessage>(),
        };

        // The save order matters here too: the sub-chat's Id exists only after the first
        // SaveChanges, and every message needs it.
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
            db.Add(subChat);
            db.SaveChanges();

            foreach (var msg in sortedMessages2)
            {
                msg.ChatId = subChat.Id;
                subChat.Messages.Add(msg);
            }

            subChat.MessageCount = sortedMessages2.Count;
            subChat.TotalInputTokens = totalInputTokens2;
            subChat.TotalOutputTokens = totalOutputTokens2;
            subChat.TotalCacheWriteTokens = totalCacheWriteTokens2;
            subChat.TotalCacheReadTokens = totalCacheReadTokens2;
            subChat.TotalCost = totalCost2;
            subChat.TotalInputCost = totalInputCost2;
            subChat.TotalOutputCost = totalOutputCost2;
            subChat.TotalCacheWriteCost = totalCacheWriteCost2;
            subChat.TotalCacheReadCost = totalCacheReadCost2;
            subChat.TotalProcessingTimeMs = totalProcessingTimeMs2;
            subChat.Prompts = 0;

            db.SaveChanges();
        }

        // Update parent's agentic stats
        try
        {
            // A stats failure is logged and does not undo the new sub-chat.
            var chatSvc = GetChatService();
            chatSvc.UpdateAgenticStats(parentChat.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to update agentic stats for parent chat {ParentChatId}",
                parentChat.Id
            );
        }

        // The parent is returned only when messages were parsed, so an empty transcript creates a
        // sub-chat but reports no change. New and total counts are the same on first import.
        return (
            agentMessages.Count > 0 ? parentChat : null,
            subChat.Id,
            agentMessages.Count,
            agentMessages.Count
        );
    }

    /// <summary>
    /// Parse an agent file and create only the new messages that don't exist yet.
    /// Skips messages up to existing count to avoid "extra messages" detection.
    /// Returns (newMessageCount, totalParsedMessageCount, backfilled).
    /// </summary>
    private (int NewCount, int TotalCount, bool Backfilled) ImportNewMessages(Chat existingSubChat, string filePath)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();

        // Refresh the sub-chat from the provided context
        var subChat = db.ChatsNoCache.FirstOrDefault(c => c.Id == existingSubChat.Id);
        if (subChat == null)
            return (0, 0, false);

        // The stored message count is the only link between the database and the file: the first
        // existingCount sorted parsed messages are assumed to be the stored ones. Example: 10
        // stored and 13 parsed means the last 3 in time order are added.
        var existingCount = subChat.Messages.Count;
        // Creation time is used here, as on first import, so lines without a timestamp get the
        // same CreatedAt and sort into the same position.
        var fileModifiedTime = new FileInfo(filePath).CreationTimeUtc;
        var agentMessages = ParseAgentMessages(filePath, subChat.Id, fileModifiedTime);

        // Sort ALL parsed messages by timestamp
        var allParsedSorted = agentMessages.OrderBy(m => m.CreatedAt).ToList();

        // Fewer parsed messages than stored, for example when lines no longer parse, are treated
        // the same as no new messages.
        if (allParsedSorted.Count <= existingCount)
        {
            // No new messages - but check if we need to backfill token data on existing ones
            if (subChat.TotalInputTokens == 0 && allParsedSorted.Count == existingCount && existingCount > 0)
            {
                var existingSorted = subChat.Messages.OrderBy(m => m.CreatedAt).ToList();
                var backfilled = BackfillTokens(existingSorted, allParsedSorted);
                if (backfilled)
                {
                    RecalculateChatTotals(subChat);
                    // The async save is blocked on synchronously, keeping this method synchronous
                    // like the rest of the class.
                    db.SaveChangesAsync().GetAwaiter().GetResult();
                    return (0, existingCount, true);
                }
            }
            return (0, existingCount, false);
        }

        // Skip parsed messages that already exist, only add new ones
        var newMessagesParsed = allParsedSorted.Skip(existingCount).ToList();

        // Calculate processing times for consecutive messages (including delta across boundary)
        for (int i = 0; i < allParsedSorted.Count; i++)
        {
            if (i < allParsedSorted.Count - 1)
            {
                var timeSpan = allParsedSorted[i + 1].CreatedAt - allParsedSorted[i].CreatedAt;
                allParsedSorted[i].ProcessingTimeMs = (int)timeSpan.TotalMilliseconds;
            }
        }

        // Calculate per-message costs
        foreach (var msg in newMessagesParsed)
        {
            // Only new messages are priced here; stored ones get a cost only through
            // BackfillTokens.
            if (msg.InputTokens > 0 || msg.OutputTokens > 0 || msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0)
            {
                var breakdown = CalculateCostBreakdownFromTokens(
                    msg.InputTokens,
                    msg.OutputTokens,
                    msg.CacheWriteTokens,
                    msg.CacheReadTokens
                );
                msg.Cost = breakdown.TotalCost;
            }
        }

        foreach (var msg in newMessagesParsed)
        {
            msg.ChatId = subChat.Id;
            subChat.Messages.Add(msg);
        }

        // Backfill tokens on existing messages (first N of sorted parsed list)
        var existingMessages = subChat.Messages.OrderBy(m => m.CreatedAt).Take(existingCount).ToList();
        var parsedBoundary = allParsedSorted.Take(existingCount).ToList();
        // The return value is not needed, because totals are recomputed from all messages right
        // after.
        BackfillTokens(existingMessages, parsedBoundary);

        // Recalculate totals from ALL messages (existing + new, now with real token data)
        RecalculateChatTotals(subChat);

        subChat.MessageCount = allParsedSorted.Count;
        // UpdatedAt becomes the wall-clock time of this import, while a first import uses the last
        // message's time.
        subChat.UpdatedAt = DateTime.UtcNow;

        // Recalculate total processing time
        if (allParsedSorted.Count >= 2)
        {
            // The span is measured over all parsed messages, stored and new.
            subChat.TotalProcessingTimeMs = (long)(
                allParsedSorted.Last().CreatedAt - allParsedSorted.First().CreatedAt
            ).TotalMilliseconds;
        }

        db.SaveChanges();

        return (newMessagesParsed.Count, allParsedSorted.Count, false);
    }

    /// <summary>
    /// Delete all existing subagent chats (and their messages).
    /// </summary>
    public (int SubChatsDeleted, int MessagesDeleted) DeleteExistingSubagentChats()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();

        // Sub-chats are identified by a non-null AgentId here, not by ParentChatId.
        var subagentChats = db.ChatsNoCache.Where(c => c.AgentId != null).ToList();

        if (subagentChats.Count == 0)
            return (0, 0);

        var chatIds = subagentChats.Select(c => c.Id).ToList();

        // Delete messages first
        var messagesToDelete = db.ChatMessagesNoCache.Where(m =>
            chatIds.Contains(m.ChatId)
        ).ToList();
        // Messages are loaded into memory and removed one by one, then deleted together with their
        // chats in the single SaveChanges below.
        var messageCount = messagesToDelete.Count;

        foreach (var msg in messagesToDelete)
        {
            db.Remove(msg);
        }

        // Then delete chats
        foreach (var chat in subagentChats)
        {
            db.Remove(chat);
        }

        db.SaveChanges();

        // Reset parent chat agentic stats since all subagent chats are deleted
        try
        {
            var chatSvc = GetChatService();
            // Runs after the delete, in the same context, so only parents that still show agentic
            // messages are recomputed without their removed sub-chats.
            var parentChats = db.ChatsNoCache.Where(c => c.AgenticMessageCount > 0).ToList();
            foreach (var parent in parentChats)
            {
                chatSvc.UpdateAgenticStats(parent.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to reset agentic stats after subagent deletion"
            );
        }

        // Logged even when the stats refresh failed, because the deletion itself has already been
        // saved.
        _logger.LogInformation(
            "Deleted {ChatCount} subagent chats with {MessageCount} messages",
            subagentChats.Count,
            messageCount
        );

        return (subagentChats.Count, messageCount);
    }

    /// <summary>
    /// Calculate cost breakdown from raw token counts for a single message
    /// </summary>
    private CostBreakdown CalculateCostBreakdownFromTokens(
        int inputTokens,
        int outputTokens,
        int cacheWriteTokens,
        int cacheReadTokens
    )
    {
        // Use the default pricing since we don't have message metadata
        return _pricingService.CalculateCostBreakdown(
            inputTokens,
            outputTokens,
            cacheWriteTokens,
            cacheReadTokens,
            null
        );
    }

    /// <summary>
    /// Backfill token data on existing messages from freshly parsed messages.
    /// Only backfills messages that currently have zero token data but have non-zero values in parsed data.
    /// Returns true if any backfill was performed.
    /// </summary>
    private bool BackfillTokens(List<ChatMessage> existingMsgs, List<ChatMessage> parsedMsgs)
    {
        // Pairs stored and parsed messages by index, so both lists must be sorted the same way.
        // When the counts differ the shorter list sets the bound.
        bool changed = false;
        for (int i = 0; i < existingMsgs.Count && i < parsedMsgs.Count; i++)
        {
            var existing = existingMsgs[i];
            var parsed = parsedMsgs[i];
            // A pair qualifies when the stored input, output or cache-read count is zero where the
            // parsed one is positive; a cache-write difference alone does not trigger it. Example:
            // stored (0,50,0,0) and parsed (12,50,0,900) qualifies through input.
            if ((existing.InputTokens == 0 && parsed.InputTokens > 0)
                || (existing.OutputTokens == 0 && parsed.OutputTokens > 0)
                || (existing.CacheReadTokens == 0 && parsed.CacheReadTokens > 0))
            {
                if (parsed.InputTokens > 0 || parsed.OutputTokens > 0
                    || parsed.CacheWriteTokens > 0 || parsed.CacheReadTokens > 0)
                {
                    // All four counts are overwritten together, not just the zero ones, so a
                    // qualifying message ends up matching the parsed data exactly.
                    existing.InputTokens = parsed.InputTokens;
                    existing.OutputTokens = parsed.OutputTokens;
                    existing.CacheWriteTokens = parsed.CacheWriteTokens;
                    existing.CacheReadTokens = parsed.CacheReadTokens;
                    if (existing.InputTokens > 0 || existing.OutputTokens > 0
                        || existing.CacheWriteTokens > 0 || existing.CacheReadTokens > 0)
                    {
                        // The cost is recomputed from the copied counts; the chat totals are not
                        // updated here, so callers run RecalculateChatTotals afterwards.
                        existing.Cost = CalculateCostBreakdownFromTokens(
                            existing.InputTokens,
                            existing.OutputTokens,
                            existing.CacheWriteTokens,
                            existing.CacheReadTokens
                        ).TotalCost;
                    }
                    changed = true;
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Recalculate chat-level token totals from all messages
    /// </summary>
    private void RecalculateChatTotals(Chat chat)
    {
        // Everything is summed over the in-memory Messages collection, so messages added but not
        // yet saved are included.
        long totalInputTokens = 0,
            totalOutputTokens = 0,
            totalCacheWriteTokens = 0,
            totalCacheReadTokens = 0;
        double totalCost = 0,
            totalInputCost = 0,
            totalOutputCost = 0,
            totalCacheWriteCost = 0,
            totalCacheReadCost = 0;

        foreach (var msg in chat.Messages)
        {
            totalInputTokens += msg.InputTokens;
            totalOutputTokens += msg.OutputTokens;
            totalCacheWriteTokens += msg.CacheWriteTokens;
            totalCacheReadTokens += msg.CacheReadTokens;
            totalCost += msg.Cost;

            if (msg.Cost > 0)
            {
                // Here the breakdown needs input or output tokens, so a costed message with only
                // cache tokens adds to TotalCost but to no cost category.
                if (msg.InputTokens > 0 || msg.OutputTokens > 0)
                {
                    var breakdown = CalculateCostBreakdownFromTokens(
                        msg.InputTokens,
                        msg.OutputTokens,
                        msg.CacheWriteTokens,
                        msg.CacheReadTokens
                    );
                    totalInputCost += breakdown.InputCost;
                    totalOutputCost += breakdown.OutputCost;
                    totalCacheWriteCost += breakdown.CacheWriteCost;
                    totalCacheReadCost += breakdown.CacheReadCost;
                }
            }
        }

        chat.TotalInputTokens = totalInputTokens;
        chat.TotalOutputTokens = totalOutputTokens;
        chat.TotalCacheWriteTokens = totalCacheWriteTokens;
        chat.TotalCacheReadTokens = totalCacheReadTokens;
        chat.TotalCost = totalCost;
        chat.TotalInputCost = totalInputCost;
        chat.TotalOutputCost = totalOutputCost;
        chat.TotalCacheWriteCost = totalCacheWriteCost;
        chat.TotalCacheReadCost = totalCacheReadCost;
    }

    /// <summary>
    /// Startup backfill: re-parse all existing sub-chats and fix zero-token messages.
    /// </summary>
    public BackfillResult BackfillAllSubagentTokens()
    {
        // Meant to run at startup; each sub-chat is repaired on its own and errors are counted
        // rather than thrown.
        var result = new BackfillResult();
        var projectFolder = DetectProjectFolder();
        if (projectFolder == null)
        {
            _logger.LogWarning("BackfillAllSubagentTokens: project folder not detected");
            return result;
        }

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();

        // Find all sub-chats that have zero token data
        var subChats = db.ChatsNoCache
            .Where(c => c.ParentChatId != null && c.TotalInputTokens == 0)
            .OrderBy(c => c.Id)
            .ToList();

        result.TotalScanned = subChats.Count;

        foreach (var chat in subChats)
        {
            try
            {
                // Resolve agent file path
                var parentChat = db.ChatsNoCache.FirstOrDefault(c => c.Id == chat.ParentChatId);
                var parentSessionId = parentChat?.SessionId;
                var agentId = chat.AgentId;

                if (string.IsNullOrEmpty(parentSessionId) || string.IsNullOrEmpty(agentId))
                {
                    result.Skipped++;
                    continue;
                }

                // The file is looked for first under <project>/<sessionId>/subagents, then as a
                // root-level file, matching the two places DiscoverAgentFiles searches.
                var subagentsPath = Path.Combine(projectFolder, parentSessionId, "subagents");
                var agentFilePath = Path.Combine(subagentsPath, $"agent-{agentId}.jsonl");
                if (!File.Exists(agentFilePath))
                {
                    agentFilePath = Path.Combine(projectFolder, $"agent-{agentId}.jsonl");
                    if (!File.Exists(agentFilePath))
                    {
                        result.FileNotFound++;
                        continue;
                    }
                }

                // Lines without a timestamp take the file's last-write time here, while the import
                // paths use its creation time.
                var fileModifiedTime2 = new FileInfo(agentFilePath).LastWriteTimeUtc;
                var parsedMessages = ParseAgentMessages(agentFilePath, chat.Id, fileModifiedTime2);

                // Sort both lists by timestamp
                var parsedSorted = parsedMessages.OrderBy(m => m.CreatedAt).ToList();
                var existingSorted = chat.Messages.OrderBy(m => m.CreatedAt).ToList();

                // Only count must match (safety check)
                if (existingSorted.Count != parsedSorted.Count)
                {
                    result.CountMismatch++;
                    continue;
                }

                // Backfill tokens
                bool changed = BackfillTokens(existingSorted, parsedSorted);
                if (changed)
                {
                    RecalculateChatTotals(chat);
                    // Saved per chat, so one failing chat does not undo the chats repaired before
                    // it.
                    db.SaveChanges();
                    result.Updated++;

                    // Update parent chat agentic stats
                    if (chat.ParentChatId != null)
                    {
                        try
                        {
                            var chatSvc = GetChatService();
                            chatSvc.UpdateAgenticStats(chat.ParentChatId.Value);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to update agentic stats for parent {ParentId}", chat.ParentChatId.Value);
                        }
                    }
                }
                else
                {
                    // Counts chats whose pairs needed no change; Skipped, by contrast, counts
                    // chats missing a session or agent ID.
                    result.NoTokensNeeded++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to backfill sub-chat {ChatId}", chat.Id);
                result.Errors++;
            }
        }

        _logger.LogInformation(
            "BackfillAllSubagentTokens completed: scanned={TotalScanned}, updated={Updated}, skipped={Skipped}, fileNotFound={FileNotFound}, countMismatch={CountMismatch}, errors={Errors}",
            result.TotalScanned, result.Updated, result.Skipped, result.FileNotFound, result.CountMismatch, result.Errors
        );

        return result;
    }

    /// <summary>
    /// Each call opens a new scope and resolves ChatService from it; the scope is not disposed
    /// here.
    /// </summary>
    private ChatService GetChatService()
    {
        var scope = _scopeFactory.CreateScope();
        return scope.ServiceProvider.GetRequiredService<ChatService>();
    }
}
