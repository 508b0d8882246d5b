/*
 * Stores and queries chat records, and at startup moves chat transcripts from older locations into
 * the current transcripts root. Each database method opens its own DI scope, resolves a
 * CodeDbContext from it, and disposes the scope before returning, so no context outlives a single
 * call. Initialize resets the transcripts path and then migrates each legacy source, falling back
 * to copy-then-delete when a directory move fails. Other methods look up chats, inspect the newest
 * messages for a pending question or an autoclick button, and detect repeated user input. They
 * also roll subagent usage up into the parent chat, rename or clear labels, and create chats while
 * broadcasting the creation event.
 */
using Agent.Models;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.Helpers;
using Agent.Models.SignalR;

namespace Agent.Services;

public partial class ChatService
{
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly GitService _gitService;
    private readonly IClickHouseAnalyticsService _clickHouseAnalytics;
    private readonly ILogger<ChatService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly WorkspaceService _workspaceService;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly PricingService _pricingService;
    private readonly AgentButtonAutoclickService _agentButtonAutoclickService;
    private readonly SettingsService _settingsService;
    private readonly ChatLabelsService _chatLabelsService;
    private readonly ChatAutoLabelService _chatAutoLabelService;
    private string _chatTranscriptsPath;
    
    private string? _toolWorkingDirectory;
    private bool _toolWorkingDirectoryResolved = false;

    /// <summary>
    /// Sets the transcripts path right away, so it holds a value even before Initialize runs.
    /// </summary>
    public ChatService(WorkspaceService workspaceService, IServiceScopeFactory scopeFactory, ILogger<ChatService> logger, EventBroadcastService eventBroadcastService, ProjectSettingsService projectSettingsService, PricingService pricingService, GitService gitService, IClickHouseAnalyticsService clickHouseAnalytics, AgentButtonAutoclickService agentButtonAutoclickService, SettingsService settingsService, ChatLabelsService chatLabelsService, ChatAutoLabelService chatAutoLabelService)
    {
        _workspaceService = workspaceService;
        _scopeFactory = scopeFactory;
        _logger = logger;
        _eventBroadcastService = eventBroadcastService;
        _projectSettingsService = projectSettingsService;
        _pricingService = pricingService;
        _gitService = gitService;
        _clickHouseAnalytics = clickHouseAnalytics;
        _agentButtonAutoclickService = agentButtonAutoclickService;
        _settingsService = settingsService;
        _chatLabelsService = chatLabelsService;
        _chatAutoLabelService = chatAutoLabelService;
        _chatTranscriptsPath = GetTranscriptsRoot();
    }

    /// <summary>
    /// The returned context belongs to the returned scope. Callers must dispose the scope, as every
    /// method here does with using, and must not touch the context afterwards.
    /// </summary>
    private (CodeDbContext context, IServiceScope scope) CreateContext()
    {
        var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        return (context, scope);
    }

    /// <summary>
    /// The path is resolved before migrating because every move in MigrateLegacyTranscripts targets
    /// _chatTranscriptsPath.
    /// </summary>
    public void Initialize()
    {
        _chatTranscriptsPath = GetTranscriptsRoot();
        MigrateLegacyTranscripts();
        _logger.LogInformation("ChatService initialized with database-only storage. Chat transcripts path: '{Path}'", _chatTranscriptsPath);
    }

    public static string GetTranscriptsRoot()
    {
        return AgentPaths.ChatsRoot;
    }

    private void MigrateLegacyTranscripts()
    {
        // Three older transcript locations are checked in turn: one under the brand folder in the
        // home directory, one under the workspace config directory, and a root-level /chats.
        var sources = new[]
        {
            Path.Combine(AgentPaths.Home, BrandService.Current.CurrentBrand.FolderName, "chats", "transcripts"),
            Path.Combine(BrandService.GetConfigDirectory(_workspaceService.GetWorkspacePath()), "chats", "transcripts"),
            "/chats",
        };

        var movedFiles = 0;
        var movedProjectFolders = 0;
        // Each source is migrated on its own. An exception from one is logged and the loop goes
        // on, so one unreadable folder does not stop the others from moving.
        foreach (var sourceDir in sources)
        {
            try
            {
                var (files, projects) = MigrateLegacyTranscriptSource(sourceDir);
                movedFiles += files;
                movedProjectFolders += projects;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to migrate legacy chat transcripts from {Path}", sourceDir);
            }
        }

        if (movedFiles > 0)
        {
            _logger.LogInformation("Moved {Count} legacy chat transcripts to {Path}", movedFiles, _chatTranscriptsPath);
        }

        if (movedProjectFolders > 0)
        {
            _logger.LogInformation("Moved {Count} legacy chat project folders to {Path}", movedProjectFolders, _chatTranscriptsPath);
        }
    }

    /// <summary>
    /// Moves only top-level .md files and immediate subfolders. A name that already exists in the
    /// target is skipped and left in the source, which keeps the source non-empty so it is not
    /// deleted. Returns the number of files and folders actually moved.
    /// </summary>
    private (int files, int projectFolders) MigrateLegacyTranscriptSource(string sourceDir)
    {
        // A missing source may still leave an empty parent behind, such as the chats folder above
        // transcripts, so the parent is offered for removal before returning zero counts.
        if (!Directory.Exists(sourceDir))
        {
            DeleteLegacyParentIfEmpty(sourceDir);
            return (0, 0);
        }

        // The target root is created only when there is something that might need moving.
        Directory.CreateDirectory(_chatTranscriptsPath);

        var movedFiles = 0;
        foreach (var file in Directory.GetFiles(sourceDir, "*.md"))
        {
            var target = Path.Combine(_chatTranscriptsPath, Path.GetFileName(file));
            if (!File.Exists(target))
            {
                File.Move(file, target);
                movedFiles++;
            }
        }

        var movedProjectFolders = 0;
        foreach (var projectDir in Directory.GetDirectories(sourceDir))
        {
            var target = Path.Combine(_chatTranscriptsPath, Path.GetFileName(projectDir));
            if (!Directory.Exists(target))
            {
                // Folders go through MoveDirectoryAcrossDevices because a plain directory move can
                // fail when source and target sit on different volumes.
                MoveDirectoryAcrossDevices(projectDir, target);
                movedProjectFolders++;
            }
        }

        // The source is removed only if every entry was moved. Then its parent goes too, if that
        // is now empty, for example .../chats after .../chats/transcripts is gone.
        DeleteDirectoryIfEmpty(sourceDir);
        DeleteLegacyParentIfEmpty(sourceDir);

        return (movedFiles, movedProjectFolders);
    }

    /// <summary>
    /// Directory.GetParent returns null for a root path, in which case there is nothing to clean
    /// up.
    /// </summary>
    private void DeleteLegacyParentIfEmpty(string dir)
    {
        var parent = Directory.GetParent(dir);
        if (parent == null)
        {
            return;
        }
        DeleteDirectoryIfEmpty(parent.FullName);
    }

    /// <summary>
    /// Deletes only a directory with no files and no subdirectories. Any I/O or permission error is
    /// logged as a warning and never reaches the migration caller.
    /// </summary>
    private void DeleteDirectoryIfEmpty(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
            {
                return;
            }
            if (Directory.GetFiles(dir).Length == 0 && Directory.GetDirectories(dir).Length == 0)
            {
                Directory.Delete(dir);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete empty legacy chats directory {Path}", dir);
        }
    }

    /// <summary>
    /// Tries a direct move first. When that throws IOException or UnauthorizedAccessException, the
    /// local function copies the tree file by file and then deletes the source. Any other exception
    /// type propagates unchanged.
    /// </summary>
    private void MoveDirectoryAcrossDevices(string sourceDir, string targetDir)
    {
        try
        {
            Directory.Move(sourceDir, targetDir);
        }
        catch (IOException)
        {
            DeleteThenMove();
            return;
        }
        catch (UnauthorizedAccessException)
        {
            DeleteThenMove();
            return;
        }

        void DeleteThenMove()
        {
            // Marks whether the copy finished, so the catch block can tell a failed copy from a
            // failed delete.
            var copied = false;
            try
            {
                // Walks every file at any depth. Each target path is rebuilt from the path
                // relative to the source, so a/b/c.md under the source becomes a/b/c.md under the
                // target.
                foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(targetDir, Path.GetRelativePath(sourceDir, file));
                    // Intermediate folders are created before each copy, since File.Copy does not
                    // create missing directories.
                    var targetDir2 = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(targetDir2))
                    {
                        Directory.CreateDirectory(targetDir2);
                    }
                    // File.Copy without overwrite throws if the target file already exists. That
                    // sends control to the catch block, which removes the partial target.
                    File.Copy(file, target);
                }
                copied = true;

                // The source is deleted only after every file has been copied, so a copy failure
                // part way leaves the originals in place.
                Directory.Delete(sourceDir, true);
            }
            catch
            {
                // On a copy failure the partly written target is removed and the error is
                // rethrown, so the caller skips this folder and the next start tries it again
                // from scratch. On a delete failure the complete copy is kept.
                if (!copied)
                {
                    // A failure to remove the partial target is swallowed so the original copy
                    // error is the one rethrown.
                    try
                    {
                        Directory.Delete(targetDir, true);
                    }
                    catch
                    {
                        // ignored
                    }
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Returns null for an unknown id. For a chat whose stored totals are all zero, it checks
    /// whether the messages carry usage data and, if so, rebuilds and saves the totals before
    /// returning.
    /// </summary>
    public Chat? GetChatById(int id)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == id);
            if (chat == null) return null;
            
            _logger.LogInformation("GetChatById: Chat {Id} loaded from database", id);
            
            var needsRecalculation = false;
            
            // The repair runs only when MessageCount is above zero and input tokens, output tokens
            // and cost are all zero. For example, a chat with 3 messages and zero totals, where
            // one message has InputTokens 1200, triggers a recalculation. A chat with nonzero
            // totals skips the message query entirely.
            if (chat.MessageCount > 0 && chat.TotalInputTokens == 0 && chat.TotalOutputTokens == 0 && chat.TotalCost == 0)
            {
                var hasMessagesWithData = context.ChatMessagesNoCache
                    .Where(m => m.ChatId == id)
                    .Any(m => m.InputTokens > 0 || m.OutputTokens > 0 || m.Cost > 0);
                    
                if (hasMessagesWithData)
                {
                    needsRecalculation = true;
                    _logger.LogInformation("Chat {ChatId} has messages with token/cost data but zero totals - needs recalculation", id);
                }
            }
            
            if (needsRecalculation)
            {
                // The chat is still attached to this scope's context, so SaveChanges persists
                // whatever RecalculateChatTotals sets on it.
                RecalculateChatTotals(chat);
                context.SaveChanges();
                _logger.LogInformation("Saved recalculated totals for chat {ChatId}", id);
            }
            
            return chat;
        }
    }
    
    /// <summary>
    /// Looks only at the single newest toolUse message by Id. The result is true only if that
    /// message's content is a ToolUseContent named AskUserQuestion; an older AskUserQuestion
    /// followed by another tool use gives false.
    /// </summary>
    public bool HasPendingUserQuestion(int chatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var lastMessages = context.ChatMessagesNoCache
                .Where(m => m.ChatId == chatId && m.MessageType == "toolUse")
                .OrderByDescending(m => m.Id)
                .Take(1)
                .ToList();
                
            // Content that is not a ToolUseContent never matches, so a toolUse row with other
            // content gives false.
            return lastMessages.Any(m => m.Content is ToolUseContent toolUse && 
                                       toolUse.Name == "AskUserQuestion");
        }
    }

    /// <summary>
    /// Takes the newest assistant message by Id and lets AgentButtonParser pull its buttons. The
    /// result is true if any button has Autoclick set, and false when the chat has no assistant
    /// message.
    /// </summary>
    public bool HasAutoclickButton(int chatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var lastAssistantMessage = context.ChatMessagesNoCache
                .Where(m => m.ChatId == chatId && m.Role == "assistant")
                .OrderByDescending(m => m.Id)
                .Take(1)
                .ToList()
                .FirstOrDefault();
            if (lastAssistantMessage == null) return false;
            var (_, buttons) = AgentButtonParser.Extract(lastAssistantMessage);
            return buttons.Any(b => b.Autoclick);
        }
    }

    /// <summary>
    /// Lists direct children of the parent chat, oldest first by CreatedAt, mapped to list items.
    /// Null SessionId and Label become empty strings and Skill passes through ChatSkills.Resolve.
    /// </summary>
    public List<ChatListItem> GetSubagentChats(int parentChatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var subagentChats = context.ChatsNoCache
                .Where(c => c.ParentChat != null && c.ParentChat.Id == parentChatId)
                .OrderBy(c => c.CreatedAt)
                .ToList();

            return subagentChats.Select(c => new ChatListItem
            {
                Id = c.Id,
                SessionId = c.SessionId ?? string.Empty,
                Title = c.Title,
                Model = c.Model,
                Skill = ChatSkills.Resolve(c.Skill),
                Label = c.Label ?? string.Empty,
                CreatedAt = c.CreatedAt,
                UpdatedAt = c.UpdatedAt,
                TotalCost = c.TotalCost,
                TotalInputTokens = c.TotalInputTokens,
                TotalOutputTokens = c.TotalOutputTokens,
                TotalCacheWriteTokens = c.TotalCacheWriteTokens,
                TotalCacheReadTokens = c.TotalCacheReadTokens,
                TotalProcessingTimeMs = c.TotalProcessingTimeMs,
                Prompts = c.Prompts,
                MessageCount = c.MessageCount,
                Commits = c.Commits,
                ParentChatId = c.ParentChatId,
                AgentId = c.AgentId,
                AgentDescription = c.AgentDescription,
                AgenticInputTokens = c.AgenticInputTokens,
                AgenticOutputTokens = c.AgenticOutputTokens,
                AgenticCacheWriteTokens = c.AgenticCacheWriteTokens,
                AgenticCacheReadTokens = c.AgenticCacheReadTokens,
                AgenticTotalCost = c.AgenticTotalCost,
                AgenticTotalProcessingTimeMs = c.AgenticTotalProcessingTimeMs,
                AgenticMessageCount = c.AgenticMessageCount,
            }).ToList();
        }
    }
    
    /// <summary>
    /// Counts only direct children whose ParentChat id matches; deeper descendants are not
    /// included.
    /// </summary>
    public int GetSubagentCount(int parentChatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            return context.ChatsNoCache
                .Count(c => c.ParentChat != null && c.ParentChat.Id == parentChatId);
        }
    }
    
    /// <summary>
    /// Recomputes the parent's agentic totals from its direct subagent chats, saves them, and
    /// returns a summary. When the parent is missing, a default AgenticStats is returned instead of
    /// null.
    /// </summary>
    public Models.SignalR.AgenticStats? UpdateAgenticStats(int parentChatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var parentChat = context.ChatsNoCache.FirstOrDefault(c => c.Id == parentChatId);
            if (parentChat == null)
            {
                _logger.LogWarning("UpdateAgenticStats: Parent chat {ParentChatId} not found", parentChatId);
                return new Models.SignalR.AgenticStats();
            }

            var subagentChats = context.ChatsNoCache
                .Where(c => c.ParentChat != null && c.ParentChat.Id == parentChatId)
                .ToList();

            // Reset totals before summing to prevent double-counting on each call
            parentChat.AgenticInputTokens = 0;
            parentChat.AgenticOutputTokens = 0;
            parentChat.AgenticCacheWriteTokens = 0;
            parentChat.AgenticCacheReadTokens = 0;
            parentChat.AgenticTotalCost = 0;
            parentChat.AgenticTotalInputCost = 0;
            parentChat.AgenticTotalOutputCost = 0;
            parentChat.AgenticTotalCacheWriteCost = 0;
            parentChat.AgenticTotalCacheReadCost = 0;
            parentChat.AgenticTotalProcessingTimeMs = 0;
            parentChat.AgenticMessageCount = 0;

            // Each per-category cost is summed and stored, but the returned AgenticStats carries
            // only token counts, total cost, processing time and message count.
            foreach (var subChat in subagentChats)
            {
                parentChat.AgenticInputTokens += subChat.TotalInputTokens;
                parentChat.AgenticOutputTokens += subChat.TotalOutputTokens;
                parentChat.AgenticCacheWriteTokens += subChat.TotalCacheWriteTokens;
                parentChat.AgenticCacheReadTokens += subChat.TotalCacheReadTokens;
                parentChat.AgenticTotalCost += subChat.TotalCost;
                parentChat.AgenticTotalInputCost += subChat.TotalInputCost;
                parentChat.AgenticTotalOutputCost += subChat.TotalOutputCost;
                parentChat.AgenticTotalCacheWriteCost += subChat.TotalCacheWriteCost;
                parentChat.AgenticTotalCacheReadCost += subChat.TotalCacheReadCost;
                parentChat.AgenticTotalProcessingTimeMs += subChat.TotalProcessingTimeMs;
                parentChat.AgenticMessageCount += subChat.MessageCount;
            }

            context.SaveChanges();

            return new Models.SignalR.AgenticStats
            {
                TotalInputTokens = parentChat.AgenticInputTokens,
                TotalOutputTokens = parentChat.AgenticOutputTokens,
                TotalCacheWriteTokens = parentChat.AgenticCacheWriteTokens,
                TotalCacheReadTokens = parentChat.AgenticCacheReadTokens,
                TotalCost = parentChat.AgenticTotalCost,
                TotalProcessingTimeMs = parentChat.AgenticTotalProcessingTimeMs,
                TotalMessageCount = parentChat.AgenticMessageCount
            };
        }
    }

    /// <summary>
    /// Returns null for an unknown id. The Messages collection is read for the log line while the
    /// scope is still open.
    /// </summary>
    public Chat? GetChatWithMessages(int id)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == id);
            if (chat == null) return null;
            
            var messageCount = chat.Messages.Count;
            _logger.LogInformation("GetChatWithMessages: Chat {Id} loaded with {MessageCount} messages from database", id, messageCount);
            
            return chat;
        }
    }

    /// <summary>
    /// Reports whether the text already appears among the ten newest userInput messages by
    /// CreatedAt, comparing after wrapper removal and normalization. Returns false for an unknown
    /// chat.
    /// </summary>
    public bool HasSimilarContentInRecentMessages(
        int chatId,
        string contentToCheck,
        bool isWarning)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (chat == null) return false;

            var recentUserMessages = chat.Messages
                .Where(m => m.Role == "user" && m.MessageType == "userInput")
                .OrderByDescending(m => m.CreatedAt)
                .Take(10)
                .ToList();

            var normalizedContentToCheck = NormalizeContentForComparison(contentToCheck);

            foreach (var message in recentUserMessages)
            {
                // Rows with other content types are skipped and never count as a match.
                if (message.Content is not UserInputMessageContent userInputContent)
                {
                    continue;
                }

                var existingText = userInputContent.Text;
                // The warning suffix is stripped before the build-log wrapper because it follows
                // the closing fence. So "```build.log\nerror X\n```\n\nfix warnings, don't ignore
                // them" reduces to "error X" when isWarning is true.
                if (isWarning)
                {
                    existingText = StripWarningSuffix(existingText);
                }

                existingText = StripBuildLogWrapper(existingText);
                var normalizedExisting = NormalizeContentForComparison(existingText);

                // Only the stored text is unwrapped; contentToCheck is compared after
                // normalization alone.
                if (normalizedExisting == normalizedContentToCheck)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Trims each line and drops empty ones, so "  a \r\n\n b" and "a\nb" both become "a\nb". Trim
    /// also removes a trailing \r, so CRLF and LF text compare equal. Null or whitespace-only input
    /// gives an empty string.
    /// </summary>
    private static string NormalizeContentForComparison(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }

        return string.Join(
            '\n',
            content
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrEmpty(line))
        );
    }

    private static string StripWarningSuffix(string text)
    {
        // Matches the exact suffix ignoring case, including the two leading newlines. Text ending
        // with the phrase on the same line is left unchanged.
        const string suffix = "\n\nfix warnings, don't ignore them";
        if (text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return text[..^suffix.Length];
        }

        return text;
    }

    /// <summary>
    /// Strips the wrapper only when both the opening fence line and the closing fence are present;
    /// text with just one of them is returned as is.
    /// </summary>
    private static string StripBuildLogWrapper(string text)
    {
        const string prefix = "```build.log\n";
        const string suffix = "\n```";
        if (text.StartsWith(prefix) && text.EndsWith(suffix))
        {
            return text[prefix.Length..^suffix.Length];
        }

        return text;
    }

    /// <summary>
    /// Silently does nothing when the chat id is unknown.
    /// </summary>
    public void UpdateChatModel(int chatId, string model)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (chat != null)
            {
                chat.Model = model;
                context.Update(chat);
                context.SaveChanges();
            }
        }
    }

    public void UpdateChatSkill(int chatId, string skill)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (chat != null)
            {
                // The skill is stored in resolved form, matching what GetSubagentChats and
                // CreateChat report through the same resolver.
                chat.Skill = ChatSkills.Resolve(skill);
                context.Update(chat);
                context.SaveChanges();
            }
        }
    }

    /// <summary>
    /// A null or whitespace label clears the chat's label. Any other value must exactly match a
    /// configured label name, case included, or InvalidOperationException is thrown. This check
    /// runs before the chat lookup, so an unknown label throws even for a missing chat. Returns
    /// false only when the chat does not exist.
    /// </summary>
    public async Task<bool> SetChatLabelAsync(int chatId, string? label)
    {
        string? normalized = null;
        if (!string.IsNullOrWhiteSpace(label))
        {
            var labelsInfo = await _chatLabelsService.GetAsync();
            var labelsYml = labelsInfo.Item1;
            if (labelsYml.Labels.Items.All(i => i.Name != label))
            {
                throw new InvalidOperationException("Label not found");
            }

            normalized = label;
        }

        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (chat == null)
            {
                return false;
            }
            chat.Label = normalized;
            context.Update(chat);
            await context.SaveChangesAsync();
            return true;
        }
    }

    /// <summary>
    /// Returns the ids of the chats whose label was changed; an empty list means no chat used
    /// oldName.
    /// </summary>
    public IReadOnlyList<int> RenameChatLabels(string oldName, string newName)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var affectedChats = context.ChatsNoCache
                .Where(c => c.Label == oldName)
                .ToList();
            foreach (var chat in affectedChats)
            {
                chat.Label = newName;
            }

            context.SaveChanges();
            return affectedChats.Select(chat => chat.Id).ToList();
        }
    }

    /// <summary>
    /// Returns how many chats lost the label; zero means none had it.
    /// </summary>
    public int ClearChatLabels(string labelName)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var affectedChats = context.ChatsNoCache
                .Where(c => c.Label == labelName)
                .ToList();
            foreach (var chat in affectedChats)
            {
                chat.Label = null;
            }

            context.SaveChanges();
            return affectedChats.Count;
        }
    }

    /// <summary>
    /// Create a new chat directly in the database.
    /// </summary>
    public int CreateChat(Chat chat)
    {
        // Logs "null" and 0 when SessionId or Messages are absent, so a chat without messages can
        // be created.
        _logger.LogInformation("Creating new chat with session ID: {SessionId}, message count: {MessageCount}",
            chat.SessionId ?? "null", chat.Messages?.Count ?? 0);

        var (context, scope) = CreateContext();
        using (scope)
        {
            // Ensure CreatedAt is set
            chat.CreatedAt = chat.CreatedAt != default ? chat.CreatedAt : DateTime.UtcNow;
            chat.UpdatedAt = DateTime.UtcNow;
            chat.Title ??= "untitled".Translate();

            context.Add(chat);
            // SaveChanges assigns chat.Id, which the broadcast and the return value both depend
            // on, so the notification must come after it.
            context.SaveChanges();

            _logger.LogInformation("Successfully created chat with database ID {ChatId}", chat.Id);

            // Send SignalR notification for new chat (fire and forget)
            _ = Task.Run(async () =>
            {
                try
                {
                    await _eventBroadcastService.BroadcastChatCreatedAsync(
                        chat.Id,
                        chat.Title,
                        chat.CreatedAt,
                        chat.ParentChatId,
                        chat.Model,
                        ChatSkills.Resolve(chat.Skill));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error sending SignalR notification for chat creation");
                }
            });

            return chat.Id;
        }
    }
}
