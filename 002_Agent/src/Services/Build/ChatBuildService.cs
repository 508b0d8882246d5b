/*
 * Runs a prompt-driven build. It opens a new chat, sends the configured prompt to the agent
 * backend, and waits until that chat stops processing or a timeout or cancellation fires. The
 * reply, or the content of a configured output file, is saved as <name>.output.txt. It is then run
 * through BuildParser, whose error and warning lists go to <name>.errors.txt and
 * <name>.warnings.txt in the count-first layout BuildSignalRService reads back. Two concurrent
 * dictionaries keyed by build name track each run: the cancellation source is registered when the
 * run starts and the chat id once the chat exists, and both are removed when the run ends.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Agent.Data;
using Agent.Services.AgentBackends;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Build;

public class ChatBuildService
{
    private readonly AgentBackendManager _claudeCodeInstanceManager;
    private readonly ChatService _chatService;
    private readonly ILogger<ChatBuildService> _logger;
    private readonly BuildParser _buildParser;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly SettingsService _settingsService;
    
    private readonly ConcurrentDictionary<string, string> _buildChatIds = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _buildCancellations = new();

    public ChatBuildService(
        ChatService chatService,
        AgentBackendManager claudeCodeInstanceManager,
        ILogger<ChatBuildService> logger,
        BuildParser buildParser,
        ProjectSettingsService projectSettingsService,
        SettingsService settingsService)
    {
        _chatService = chatService;
        _claudeCodeInstanceManager = claudeCodeInstanceManager;
        _logger = logger;
        _buildParser = buildParser;
        _projectSettingsService = projectSettingsService;
        _settingsService = settingsService;
    }

    public string? GetChatId(string buildName)
    {
        return _buildChatIds.GetValueOrDefault(buildName);
    }

    /// <summary>
    /// True from the start of ExecutePromptBuildAsync until its finally block or a
    /// CancelPromptBuild call removes the entry.
    /// </summary>
    public bool IsBuildRunning(string buildName)
    {
        return _buildCancellations.ContainsKey(buildName);
    }

    public async Task ExecutePromptBuildAsync(string buildName, BuildConfiguration config, string chatTranscriptPath, int? parentChatId, CancellationToken cancellationToken)
    {
        // This is the source CancelPromptBuild cancels, linked below with the caller's token so
        // either one can end the wait. Registering it replaces any existing entry for the same
        // build name.
        var cts = new CancellationTokenSource();
        _buildCancellations[buildName] = cts;

        try
        {
            // {chat} in the prompt becomes the transcript path, or is removed when no path is
            // given.
            var resolvedPrompt = !string.IsNullOrEmpty(chatTranscriptPath)
                ? config.Prompt.Replace("{chat}", chatTranscriptPath)
                : config.Prompt.Replace("{chat}", "");

            // Without a configured title, the resolved prompt itself becomes the chat title.
            var chatTitle = !string.IsNullOrEmpty(config.ChatTitle) 
                ? config.ChatTitle.Replace("{buildName}", buildName) 
                : resolvedPrompt;
                
            var maxChatTitleLength = await _settingsService.GetMaxChatTitleLengthAsync();
            // Longer titles are cut to leave room for the ellipsis: with a maximum of 50, a
            // 60-character title becomes its first 47 characters plus "...", 50 in total.
            if (chatTitle.Length > maxChatTitleLength)
            {
                chatTitle = chatTitle.Substring(0, maxChatTitleLength - 3) + "...";
            }
            
            _logger.LogInformation("Creating chat build '{BuildName}' with title '{Title}'", buildName, chatTitle);

            var chat = new Chat 
            { 
                Title = chatTitle, 
                Skill = "none", 
                ParentChatId = parentChatId 
            };
            var chatId = _chatService.CreateChat(chat);
            var chatIdStr = chatId.ToString()!;
            _buildChatIds[buildName] = chatIdStr;
            // The id is also stored on the configuration object, where CreateBuildDtoAsync reads
            // it for a running chat build; the finally block resets it to null.
            config.ChatId = chatIdStr;
            _logger.LogInformation("Chat build '{BuildName}' created chat {ChatId}", buildName, chatId);
            
            var completionTcs = new TaskCompletionSource<bool>();
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token);
            
            // The handler is attached before the message is sent: SendMessageAsync may return only
            // after the turn has ended and its state change has been raised.
            void OnProcessingStateChangedHandler(int id, bool isProcessing)
            {
                // Only the end of processing for this chat completes the wait; events for other
                // chats and changes into processing are ignored, and TrySetResult tolerates
                // repeated events.
                if (id == chatId && !isProcessing)
                {
                    completionTcs.TrySetResult(true);
                }
            }
            
            _claudeCodeInstanceManager.OnProcessingStateChanged += OnProcessingStateChangedHandler;
            try
            {
                await _claudeCodeInstanceManager.SendMessageAsync(
                    chatId, 
                    resolvedPrompt, 
                    null, 
                    null, 
                    null,
                    () => Task.CompletedTask);

                // Timeout is in seconds; an unset timeout (0) waits without limit. Cancelling the
                // linked token faults the delay task, which makes WhenAny return it and is then
                // treated the same as a timeout.
                var timeoutTask = Task.Delay(config.Timeout > 0 ? config.Timeout * 1000 : Timeout.Infinite, linkedCts.Token);
                var completedTask = await Task.WhenAny(completionTcs.Task, timeoutTask);
                
                if (completedTask == timeoutTask)
                {
                    _logger.LogWarning("Chat build '{BuildName}' timed out after {Timeout}s", buildName, config.Timeout);
                    // After a timeout or cancellation the chat's backend instance is stopped, but
                    // the run still goes on to collect, save and parse whatever reply exists.
                    await _claudeCodeInstanceManager.StopInstanceAsync(chatId);
                }
            }
            finally
            {
                // The handler is detached in finally so it does not outlive this run, even if
                // sending or stopping throws.
                _claudeCodeInstanceManager.OnProcessingStateChanged -= OnProcessingStateChangedHandler;
            }
            
            var output = ExtractLastAssistantMessage(chatId);

            if (!string.IsNullOrEmpty(config.OutputFile))
            {
                try
                {
                    // OutputFile is resolved against the project root; a rooted OutputFile is used
                    // as given, because Path.Combine then drops the first part. If the file
                    // exists, its content replaces the chat reply as output; a read failure is
                    // logged and the reply is kept.
                    var outputFilePath = Path.GetFullPath(Path.Combine(_projectSettingsService.GetProjectRoot(), config.OutputFile));
                    if (File.Exists(outputFilePath))
                    {
                        output = await File.ReadAllTextAsync(outputFilePath, Encoding.UTF8);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to read output file '{File}' for chat build '{BuildName}'", config.OutputFile, buildName);
                }
            }

            // Written before parsing. A non-empty output file is what LoadBuildResultsAsync needs
            // to report Success when there are no errors or warnings.
            await SaveBuildOutput(buildName, output);
            
            // The counts are only logged here; the parsed lists reach clients through the files
            // that ParseBuildOutput writes.
            var (errors, warnings) = ParseBuildOutput(buildName, output, config);
            
            _logger.LogInformation("Chat build '{BuildName}' completed with {ErrorCount} errors and {WarningCount} warnings", 
                buildName, errors.Count, warnings.Count);
        }
        catch (OperationCanceledException)
        {
            // A cancellation surfacing as an exception from an awaited call is logged as a
            // cancellation, not as a failure.
            _logger.LogInformation("Chat build '{BuildName}' was cancelled", buildName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chat build '{BuildName}' failed with exception", buildName);
        }
        finally
        {
            // Runs whatever the outcome, so IsBuildRunning turns false and GetChatId returns null
            // once the run ends.
            _buildCancellations.TryRemove(buildName, out _);
            _buildChatIds.TryRemove(buildName, out _);
            config.ChatId = null;
        }
    }

    public void CancelPromptBuild(string buildName)
    {
        // The entry is removed before cancelling, so IsBuildRunning is false at once; an unknown
        // or finished build name does nothing.
        if (_buildCancellations.TryRemove(buildName, out var cts))
        {
            cts.Cancel();
            _logger.LogInformation("Cancelled chat build '{BuildName}'", buildName);
        }
    }

    /// <summary>
    /// Returns an empty string instead of throwing when the chat has no messages, no matching
    /// reply, or unreadable content.
    /// </summary>
    private string ExtractLastAssistantMessage(int chatId)
    {
        try
        {
            var chat = _chatService.GetChatWithMessages(chatId);
            if (chat?.Messages == null || chat.Messages.Count == 0)
                return string.Empty;

            // Picks the newest assistant reply (message type "output", as the backends write it).
            var lastAssistantMessage = chat.Messages
                .Where(m => m.Role == "assistant" && m.MessageType == "output")
                .OrderByDescending(m => m.CreatedAt)
                .FirstOrDefault();

            if (lastAssistantMessage == null)
                return string.Empty;

            // Typed content has its tags stripped by AgentButtonParser. Otherwise the raw JSON is
            // read as message.content[0].text, and a missing path or malformed JSON leaves the
            // result empty.
            if (lastAssistantMessage.Content is AssistantMessageContent assistantContent)
            {
                return AgentButtonParser.StripTags(assistantContent.Content);
            }

            if (!string.IsNullOrEmpty(lastAssistantMessage.Raw))
            {
                try
                {
                    var json = JsonDocument.Parse(lastAssistantMessage.Raw);
                    var content = json.RootElement.GetProperty("message").GetProperty("content");
                    if (content.ValueKind == JsonValueKind.Array && content.GetArrayLength() > 0)
                    {
                        var first = content[0];
                        if (first.TryGetProperty("text", out var text))
                        {
                            return text.GetString() ?? string.Empty;
                        }
                    }
                }
                catch
                {
                }
            }

            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract last assistant message for chat {ChatId}", chatId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Overwrites &lt;name&gt;.output.txt in the build directory, creating the directory if needed;
    /// errors are logged and not rethrown.
    /// </summary>
    private async Task SaveBuildOutput(string buildName, string output)
    {
        try
        {
            var buildDir = BrandService.GetConfigFilePath(_projectSettingsService.GetProjectRoot(), "build");
            Directory.CreateDirectory(buildDir);

            var outputFile = Path.Combine(buildDir, $"{buildName}.output.txt");
            await File.WriteAllTextAsync(outputFile, output ?? string.Empty, Encoding.UTF8);
            
            _logger.LogInformation("Saved chat build output for '{BuildName}'", buildName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save chat build output for '{BuildName}'", buildName);
        }
    }

    private (List<string> errors, List<string> warnings) ParseBuildOutput(string buildName, string output, BuildConfiguration config)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        
        // With no output or no parser rules, nothing is parsed or written, so errors and warnings
        // files from an earlier run stay as they were.
        if (string.IsNullOrEmpty(output) || _buildParser.RuleCount == 0)
            return (errors, warnings);
        
        var result = _buildParser.ParseOutput(output, config.Replacements);
        errors = result.Item1;
        warnings = result.Item2;
        
        var errorCount = errors.Count;
        var warningCount = warnings.Count;
        var projectRoot = _projectSettingsService.GetProjectRoot();
        
        // The files are written on a background task that is not awaited, so they may still hold
        // older content when ExecutePromptBuildAsync returns; write errors only reach the log.
        _ = Task.Run(async () =>
        {
            try
            {
                var buildDir = BrandService.GetConfigFilePath(projectRoot, "build");
                Directory.CreateDirectory(buildDir);
                
                var errorsFile = Path.Combine(buildDir, $"{buildName}.errors.txt");
                var warningsFile = Path.Combine(buildDir, $"{buildName}.warnings.txt");
                // The count line comes first, then one entry per line, which LoadBuildResultsAsync
                // splits back apart: errors "a" and "b" give "2 errors\na\nb", and no errors give
                // "0 errors".
                var errorsContent = errorCount > 0 ? $"{errorCount} errors\n{string.Join('\n', errors)}" : "0 errors";
                var warningsContent = warningCount > 0 ? $"{warningCount} warnings\n{string.Join('\n', warnings)}" : "0 warnings";
                
                await File.WriteAllTextAsync(errorsFile, errorsContent, Encoding.UTF8);
                await File.WriteAllTextAsync(warningsFile, warningsContent, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save chat build parse results for '{BuildName}'", buildName);
            }
        });
        
        return (errors, warnings);
    }
}
