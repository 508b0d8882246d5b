/*
 * Runs a configured task once. It loads the task from settings, refuses missing or disabled tasks,
 * and lets only one run per task id proceed at a time through a per-id semaphore. If the task has
 * a script, that runs first and its output may be saved through TaskRunLogStore; then either the
 * chat mode or the script result decides whether a new chat is created and the prompt queued into
 * it. Each run that passes the checks is recorded in the in-memory latest and history maps,
 * appended to the run log for logged script tasks, and broadcast as a task update, whether it
 * succeeded or threw.
 */
using System.Collections.Concurrent;
using Agent.Data;
using Agent.Helpers;
using Agent.Models;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Tasks;

public class TaskExecutionService
{
    /// <summary>
    /// Cap on in-memory history entries kept per task id; RecordRun drops the oldest once a queue
    /// holds more than this.
    /// </summary>
    private const int HistoryPerTask = 20;

    private readonly TasksSettingsService _tasksSettingsService;

    private readonly ChatService _chatService;

    private readonly MessageQueueProcessingService _messageQueueProcessingService;

    private readonly EventBroadcastService _eventBroadcastService;

    private readonly IBotsNotifier _botsNotifier;

    private readonly TaskScriptRunner _taskScriptRunner;

    private readonly TaskRunLogStore _taskRunLogStore;

    private readonly ProjectSettingsService _projectSettingsService;

    private readonly ILogger<TaskExecutionService> _logger;

    /// <summary>
    /// Latest run per task id, replaced on each recorded run. It lives only in memory, so it starts
    /// empty after a restart.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskRunInfo> _latestRuns = new();

    /// <summary>
    /// Recent runs per task id in arrival order, oldest first, trimmed to HistoryPerTask and read
    /// back by GetRunHistory.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<TaskRunInfo>> _runHistory = new();

    // Guards against concurrent runs of the same task (overlap policy: skip while running)
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _runSlots = new();

    public TaskExecutionService(
        TasksSettingsService tasksSettingsService,
        ChatService chatService,
        MessageQueueProcessingService messageQueueProcessingService,
        EventBroadcastService eventBroadcastService,
        IBotsNotifier botsNotifier,
        TaskScriptRunner taskScriptRunner,
        TaskRunLogStore taskRunLogStore,
        ProjectSettingsService projectSettingsService,
        ILogger<TaskExecutionService> logger)
    {
        _tasksSettingsService = tasksSettingsService;
        _chatService = chatService;
        _messageQueueProcessingService = messageQueueProcessingService;
        _eventBroadcastService = eventBroadcastService;
        _botsNotifier = botsNotifier;
        _taskScriptRunner = taskScriptRunner;
        _taskRunLogStore = taskRunLogStore;
        _projectSettingsService = projectSettingsService;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when no run of this task has been recorded since startup.
    /// </summary>
    public TaskRunInfo? GetLastRun(string taskId)
        => _latestRuns.GetValueOrDefault(taskId);

    /// <summary>
    /// Returns a copy of the queue, oldest first, so callers can't change the stored history;
    /// unknown ids yield an empty list.
    /// </summary>
    public List<TaskRunInfo> GetRunHistory(string taskId)
        => _runHistory.TryGetValue(taskId, out var queue) ? queue.ToList() : new List<TaskRunInfo>();

    /// <summary>
    /// Run failures don't escape as exceptions; they land in the result's Error. Not-found,
    /// disabled and overlapping runs return early with Success false and are not recorded, logged
    /// to the run log or broadcast.
    /// </summary>
    public async Task<TaskRunResult> RunTaskAsync(string taskId, TaskTrigger trigger)
    {
        var startedAtUtc = DateTime.UtcNow;
        var result = new TaskRunResult { TaskId = taskId, StartedAtUtc = startedAtUtc, Trigger = trigger };

        // Settings are reloaded on every call, so edits to a task take effect on its next run.
        var tasksConfig = _tasksSettingsService.Load();
        var task = tasksConfig.Tasks.GetValueOrDefault(taskId);
        if (task == null)
        {
            result.Error = $"Task '{taskId}' not found";
            return result;
        }

        if (!task.Enabled)
        {
            result.Error = $"Task '{taskId}' is disabled";
            return result;
        }

        // One single-slot semaphore per task id, created on first use and kept for the service's
        // lifetime.
        var runSlot = _runSlots.GetOrAdd(taskId, _ => new SemaphoreSlim(1, 1));
        // A zero timeout makes this a non-blocking try: a second trigger while a run is active is
        // rejected rather than queued.
        var acquired = await runSlot.WaitAsync(0);
        if (!acquired)
        {
            _logger.LogWarning("Task {TaskId} skipped: previous run still in progress", taskId);
            result.Error = "Previous run still in progress";
            return result;
        }

        // Stays null for tasks without a script, which makes AppendRunRecord skip them.
        TaskScriptRunRecord? runRecord = null;
        try
        {
            var outputLogPath = string.Empty;
            TaskScriptResult? scriptResult = null;

            if (task.Script != null)
            {
                // No cancellation token is passed, so the run holds the task's slot until the
                // script runner returns.
                scriptResult = await _taskScriptRunner.RunAsync(taskId, task.Script, CancellationToken.None);

                // Built right after the script ends, so a run log entry can exist even if the
                // later chat steps fail. Finish time and output details are filled in by
                // AppendRunRecord.
                runRecord = new TaskScriptRunRecord
                {
                    Id = Guid.NewGuid().ToString(),
                    TaskId = taskId,
                    TaskTitle = task.Title,
                    Trigger = trigger.ToString(),
                    StartedAtUtc = startedAtUtc,
                    ExitCode = scriptResult.ExitCode,
                    TimedOut = scriptResult.TimedOut,
                    Started = scriptResult.Started,
                    Error = scriptResult.Error
                };

                result.ScriptExitCode = scriptResult.ExitCode;
                result.ScriptTimedOut = scriptResult.TimedOut;

                // Output is written to disk only when there is some and the task either passes the
                // path to the chat or logs executions. SaveOutput returns an empty string on
                // failure, which leaves OutputPath empty.
                if (!string.IsNullOrWhiteSpace(scriptResult.CombinedOutput)
                    && (task.PassOutputPath || task.LogExecution))
                {
                    outputLogPath = _taskRunLogStore.SaveOutput(taskId, runRecord.Id, scriptResult.CombinedOutput);
                    result.OutputPath = outputLogPath;
                }
            }
            // Tasks without a script start a chat unless their chat mode resolves to Never; script
            // tasks leave the choice to TaskChatCondition, which sees the script result.
            var startChat = task.Script == null
                ? TaskChatModes.Resolve(task.Chat) != TaskChatMode.Never
                : TaskChatCondition.ShouldStartChat(task, scriptResult);

            if (startChat)
            {
                // Per-task timezone for the chat title.
                var tz = ScheduleCalculator.ResolveTimezone(task.Timezone);
                // The title uses the run start in the task's timezone, as the title plus
                // yyyy-MM-dd HH:mm, so runs of one task differ by minute.
                var localStart = TimeZoneInfo.ConvertTimeFromUtc(startedAtUtc, tz);
                var chatTitle = $"{task.Title} {localStart:yyyy-MM-dd HH:mm}";

                // An empty path, from no output, a failed save or a task that doesn't pass the
                // path, leaves the prompt without the log line.
                var promptBody = ComposePrompt(task, task.PassOutputPath ? ToAbsolutePath(outputLogPath) : string.Empty);

                var chat = new Chat
                {
                    SessionId = null,
                    Title = chatTitle,
                    Model = task.Model,
                    Skill = ChatSkills.Resolve(task.Skill),
                    CreatedAt = startedAtUtc,
                    UpdatedAt = startedAtUtc,
                    Messages = new List<ChatMessage>()
                };

                var chatId = _chatService.CreateChat(chat);

                // The prompt is queued into the new chat, and then the chat's current queue is
                // broadcast so listeners see the pending message.
                await _messageQueueProcessingService.EnqueueMessageForceQueueAsync(chatId, promptBody, null);

                var queue = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, queue);

                // ChatStarted keeps its default of true here.
                result.Success = true;
                result.ChatId = chatId;
                _logger.LogInformation(
                    "Task {TaskId} started chat {ChatId} (trigger: {Trigger}, model: {Model}, skill: {Skill})",
                    taskId, chatId, trigger, task.Model, ChatSkills.Resolve(task.Skill));

                // Bot notification is best effort: a failure is logged and the run still counts as
                // successful.
                if (!string.IsNullOrWhiteSpace(task.Bot))
                {
                    try
                    {
                        await _botsNotifier.NotifyTaskChatCreatedAsync(task.Bot, task, chatId);
                    }
                    catch (Exception notifyException)
                    {
                        _logger.LogError(notifyException, "Failed to notify bot {BotId} for task {TaskId}", task.Bot,
                            taskId);
                    }
                }
            }
            else
            {
                // A script run that doesn't meet the chat condition still counts as a success;
                // ChatId stays 0.
                result.Success = true;
                result.ChatStarted = false;
                _logger.LogInformation(
                    "Task {TaskId} script finished without starting a chat (trigger: {Trigger}, exit code {ExitCode})",
                    taskId, trigger, result.ScriptExitCode);
            }

            // The in-memory record comes first, then the run log entry, then the broadcast, which
            // reloads settings to compute the next run time.
            RecordRun(taskId, result);
            AppendRunRecord(task!, runRecord, result);
            await BroadcastTaskUpdateAsync(taskId, result.ChatId, startedAtUtc, trigger, task!.Enabled, result);
        }
        catch (Exception ex)
        {
            // Any exception from the script, chat or recording steps ends here. The same three
            // recording steps then run again with the error, and the broadcast reports chat id 0.
            result.Error = ex.Message;
            result.ChatStarted = false;
            _logger.LogError(ex, "Failed to run task {TaskId}", taskId);
            RecordRun(taskId, result);
            AppendRunRecord(task!, runRecord, result);
            await BroadcastTaskUpdateAsync(taskId, 0, startedAtUtc, trigger, task!.Enabled, result);
        }
        finally
        {
            // Released on every path out of the try, so a failed run does not block later triggers
            // of the same task.
            runSlot.Release();
        }

        return result;
    }

    /// <summary>
    /// The prompt message for a task, without a script output log path.
    /// </summary>
    public static string ComposeMessage(TaskConfig task) => ComposePrompt(task, string.Empty);

    /// <summary>
    /// Appends the log path after a blank line: prompt "Check build" with path p becomes "Check
    /// build", two newlines, then "Script output log: p". The whole text is then passed through
    /// SvelteHelpers.FormatMessageContent.
    /// </summary>
    private static string ComposePrompt(TaskConfig task, string outputLogPath)
    {
        var body = task.Prompt;
        if (!string.IsNullOrEmpty(outputLogPath))
        {
            body += $"\n\nScript output log: {outputLogPath}";
        }
        return SvelteHelpers.FormatMessageContent(body);
    }

    /// <summary>
    /// Resolves a project-relative log path (as returned by <see cref="TaskRunLogStore.SaveOutput"/>) to the
    /// absolute path agents should read.
    /// </summary>
    private string ToAbsolutePath(string projectRelativePath)
    {
        // Empty input means no output was saved, so no log line is added to the prompt.
        if (string.IsNullOrEmpty(projectRelativePath))
        {
            return string.Empty;
        }

        try
        {
            // The relative path is resolved against the project root; an already absolute path
            // comes back normalized.
            return Path.GetFullPath(projectRelativePath, _projectSettingsService.GetProjectRoot());
        }
        catch
        {
            // If resolution throws, the relative path is passed on unchanged instead of failing
            // the run.
            return projectRelativePath;
        }
    }

    /// <summary>
    /// Appends the run record for script tasks with logging enabled. The record is appended even when the
    /// script failed to start, so a misconfigured script leaves a trace.
    /// </summary>
    private void AppendRunRecord(TaskConfig task, TaskScriptRunRecord? record, TaskRunResult result)
    {
        // Non-script tasks, tasks without LogExecution and runs that produced no record leave no
        // run-log entry.
        if (task?.Script == null || !task.LogExecution || record == null)
        {
            return;
        }

        try
        {
            // Finish time is taken here, after the chat steps, so it covers the whole run rather
            // than only the script.
            record.FinishedAtUtc = DateTime.UtcNow;
            record.OutputPath = result.OutputPath;
            record.OutputBytes = GetOutputBytes(result.OutputPath);
            record.ChatStarted = result.ChatStarted;
            record.ChatId = result.ChatId;
            // Errors are joined: script error "A" and run error "B" give "A; B". A run error alone
            // is used as is.
            if (!string.IsNullOrEmpty(result.Error))
            {
                record.Error = string.IsNullOrEmpty(record.Error)
                    ? result.Error
                    : $"{record.Error}; {result.Error}";
            }

            _taskRunLogStore.Append(record);
        }
        catch (Exception ex)
        {
            // A failed write is only logged, so it cannot turn a finished run into an exception.
            _logger.LogWarning(ex, "Failed to append run record for task {TaskId}", record.TaskId);
        }
    }

    /// <summary>
    /// Size in bytes of the saved output file, or 0 when there is no path, the file is gone or
    /// resolution throws.
    /// </summary>
    private long GetOutputBytes(string projectRelativePath)
    {
        if (string.IsNullOrEmpty(projectRelativePath))
        {
            return 0;
        }

        try
        {
            var absolute = Path.GetFullPath(projectRelativePath, _projectSettingsService.GetProjectRoot());
            return File.Exists(absolute) ? new FileInfo(absolute).Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Copies the result's fields into a new TaskRunInfo that is stored both as the latest run and
    /// in the history queue.
    /// </summary>
    private void RecordRun(string taskId, TaskRunResult result)
    {
        var info = new TaskRunInfo
        {
            TaskId = taskId,
            ChatId = result.ChatId,
            StartedAtUtc = result.StartedAtUtc,
            Trigger = result.Trigger.ToString(),
            Success = result.Success,
            Error = result.Error,
            ScriptExitCode = result.ScriptExitCode,
            ScriptTimedOut = result.ScriptTimedOut,
            ChatStarted = result.ChatStarted,
            OutputPath = result.OutputPath
        };

        // Indexer assignment replaces any earlier run for the id.
        _latestRuns[taskId] = info;

        var history = _runHistory.GetOrAdd(taskId, _ => new ConcurrentQueue<TaskRunInfo>());
        history.Enqueue(info);
        // Trims from the front: enqueuing a 21st entry dequeues the oldest and leaves 20.
        while (history.Count > HistoryPerTask && history.TryDequeue(out _))
        {
        }
    }

    /// <summary>
    /// Reloads settings so the next run time reflects the current schedule. The task is null if it
    /// was removed meanwhile and is passed that way to ScheduleCalculator. The enabled flag comes
    /// from the caller, not from this reload.
    /// </summary>
    private async Task BroadcastTaskUpdateAsync(string taskId, long chatId, DateTime startedAtUtc, TaskTrigger trigger, bool enabled, TaskRunResult result)
    {
        var config = _tasksSettingsService.Load();
        config.Tasks.TryGetValue(taskId, out var task);
        var nextRunUtc = ScheduleCalculator.GetNextOccurrenceUtc(task, DateTime.UtcNow);

        await _eventBroadcastService.BroadcastTaskUpdateAsync(
            taskId, chatId, startedAtUtc, trigger.ToString(), enabled, nextRunUtc,
            result.ScriptExitCode, result.ScriptTimedOut, result.ChatStarted);
    }
}
