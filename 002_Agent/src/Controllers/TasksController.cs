/*
 * Serves the signed-in api/tasks endpoints that list, save, delete, toggle and manually run
 * configured tasks, test a task script on its own, and read script run logs. Every change to the
 * task set goes through TasksSettingsService.Update, whose callback edits the loaded settings and
 * returns them. After a change succeeds, the controller schedules a tasks.yml validation build 300
 * ms later without waiting for it, then pushes a tasksConfigChanged event to all SignalR clients.
 * Saves are mapped from TaskConfigDto and checked by ValidateTaskConfig before anything is
 * written. Each endpoint logs any exception and answers 500 with a translated message.
 */
using Agent.Hubs;
using Agent.Models;
using Agent.Services;
using Agent.Services.Build;
using Agent.Services.Build.Validators;
using Agent.Services.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using System.IO;

namespace Agent.Controllers;

[ApiController]
[Route("api/tasks")]
[Authorize]
public class TasksController : ControllerBase
{
    /// <summary>
    /// Source of the task dictionary keyed by task id; in this class Load reads it and Update is
    /// the only way it is changed.
    /// </summary>
    private readonly TasksSettingsService _tasksSettingsService;
    /// <summary>
    /// Used for last-run details in GetTasks and for starting runs in RunTask.
    /// </summary>
    private readonly TaskExecutionService _taskExecutionService;
    /// <summary>
    /// Used only by TestScript, which runs a script without going through task execution.
    /// </summary>
    private readonly TaskScriptRunner _taskScriptRunner;
    private readonly TaskRunLogStore _taskRunLogStore;
    private readonly BuildService _buildService;
    private readonly ProjectSettingsService _projectSettingsService;
    /// <summary>
    /// Used only by BroadcastTasksConfigChangedAsync.
    /// </summary>
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly ILogger<TasksController> _logger;

    public TasksController(
        TasksSettingsService tasksSettingsService,
        TaskExecutionService taskExecutionService,
        TaskScriptRunner taskScriptRunner,
        TaskRunLogStore taskRunLogStore,
        BuildService buildService,
        ProjectSettingsService projectSettingsService,
        IHubContext<SvelteChatHub> hubContext,
        ILogger<TasksController> logger)
    {
        _tasksSettingsService = tasksSettingsService;
        _taskExecutionService = taskExecutionService;
        _taskScriptRunner = taskScriptRunner;
        _taskRunLogStore = taskRunLogStore;
        _buildService = buildService;
        _projectSettingsService = projectSettingsService;
        _hubContext = hubContext;
        _logger = logger;
    }

    /// <summary>
    /// Get all configured tasks with their next run times.
    /// </summary>
    [HttpGet]
    public IActionResult GetTasks()
    {
        try
        {
            // Taken once so that every task's nextRunUtc is computed from the same instant,
            // however long the projection takes.
            var nowUtc = DateTime.UtcNow;
            var tasks = _tasksSettingsService.Load().Tasks;

            // Projects each dictionary entry into a plain object that carries its task id. script
            // becomes null when the task has no script, and lastRun becomes null when GetLastRun
            // returns nothing. chat is passed through Resolve before ToValue, so the client gets
            // the value of the resolved mode.
            var result = tasks.Select(kvp => new
            {
                id = kvp.Key,
                title = kvp.Value.Title,
                enabled = kvp.Value.Enabled,
                script = kvp.Value.Script == null ? null : new
                {
                    type = kvp.Value.Script.Type,
                    path = kvp.Value.Script.Path,
                    timeoutMinutes = kvp.Value.Script.TimeoutMinutes
                },
                chat = TaskChatModes.ToValue(TaskChatModes.Resolve(kvp.Value.Chat)),
                chatTriggers = kvp.Value.ChatTriggers,
                passOutputPath = kvp.Value.PassOutputPath,
                logExecution = kvp.Value.LogExecution,
                model = kvp.Value.Model,
                skill = kvp.Value.Skill,
                prompt = kvp.Value.Prompt,
                schedule = kvp.Value.Schedule.Select(e => new { days = e.Days, times = e.Times }),
                timezone = kvp.Value.Timezone,
                resolvedTimezone = ScheduleCalculator.ResolveTimezone(kvp.Value.Timezone).Id,
                bot = kvp.Value.Bot,
                scheduleDisplay = ScheduleCalculator.FormatSchedule(kvp.Value),
                nextRunUtc = ScheduleCalculator.GetNextOccurrenceUtc(kvp.Value, nowUtc),
                lastRun = _taskExecutionService.GetLastRun(kvp.Key) is { } run
                    ? new
                    {
                        chatId = run.ChatId,
                        startedAtUtc = run.StartedAtUtc,
                        trigger = run.Trigger,
                        success = run.Success,
                        error = run.Error,
                        scriptExitCode = run.ScriptExitCode,
                        scriptTimedOut = run.ScriptTimedOut,
                        chatStarted = run.ChatStarted,
                        outputPath = run.OutputPath
                    }
                    : null
            }).ToList();

            return Ok(new { tasks = result });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get tasks");
            return StatusCode(500, new { error = "Failed to get tasks".Translate() });
        }
    }

    /// <summary>
    /// Create or update a task.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> SaveTask(string id, [FromBody] TaskConfigDto request)
    {
        try
        {
            if (request == null)
            {
                return BadRequest(new { error = "Request body is required".Translate(), warnings = new List<string>() });
            }

            // The DTO is mapped first so that validation sees exactly the object that will be
            // written.
            var config = TaskConfigMapper.FromDto(request);

            // Errors block the save. Warnings do not block it and are returned with the success
            // response.
            var (errors, warnings) = ValidateTaskConfig(id, config);
            if (errors.Count > 0)
            {
                // The errors list goes out under the warnings key, alongside a general error
                // message.
                return BadRequest(new { error = "Task configuration is invalid".Translate(), warnings = errors });
            }

            _tasksSettingsService.Update(yml =>
            {
                // The indexer assignment creates the task when the id is new and replaces the
                // whole entry when the id exists. Fields left out of the request therefore take
                // the DTO defaults rather than keeping their old values.
                yml.Tasks![id] = config;
                return yml;
            });

            // The result is discarded and not awaited, so the response returns without waiting for
            // the delay or the build. A failure inside the build is not seen by this request.
            _ = Task.Delay(300).ContinueWith(_ =>
                _buildService.TriggerValidationBuild("tasks.yml"));

            // Sent only after the write, so the event always follows the changed settings.
            await BroadcastTasksConfigChangedAsync();

            if (config.Script != null)
            {
                _logger.LogInformation("Task {TaskId} saved with {ScheduleCount} schedule entr(ies), script {ScriptType} {ScriptPath}",
                    id, config.Schedule.Count, config.Script.Type, config.Script.Path);
            }
            else
            {
                _logger.LogInformation("Task {TaskId} saved with {ScheduleCount} schedule entr(ies)", id, config.Schedule.Count);
            }

            return Ok(new { success = true, taskId = id, warnings });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save task {TaskId}", id);
            return StatusCode(500, new { error = "Failed to save task".Translate() });
        }
    }

    /// <summary>
    /// Delete a task.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteTask(string id)
    {
        try
        {
            // Set from inside the callback. Remove gives false when the id is absent, which ends
            // in a 404 with no validation build and no broadcast.
            var removed = false;
            _tasksSettingsService.Update(yml =>
            {
                removed = yml.Tasks!.Remove(id);
                return yml;
            });

            if (!removed)
            {
                return NotFound(new { error = "Task '{id}' not found".Translate(null, new Dictionary<string, string> { ["id"] = id }) });
            }

            _ = Task.Delay(300).ContinueWith(_ =>
                _buildService.TriggerValidationBuild("tasks.yml"));

            await BroadcastTasksConfigChangedAsync();

            _logger.LogInformation("Task {TaskId} deleted", id);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete task {TaskId}", id);
            return StatusCode(500, new { error = "Failed to delete task".Translate() });
        }
    }

    /// <summary>
    /// Run a task now.
    /// </summary>
    [HttpPost("{id}/run")]
    public async Task<IActionResult> RunTask(string id)
    {
        try
        {
            // GetValueOrDefault gives null for an unknown id. That skips the script branch and
            // leaves the id to the result of RunTaskAsync.
            var task = _tasksSettingsService.Load().Tasks.GetValueOrDefault(id);
            if (task?.Script != null)
            {
                // Only script tasks have Enabled checked in this method; the non-script path does
                // not check it here.
                if (!task.Enabled)
                {
                    return BadRequest(new { success = false, chatId = 0, output = ("Task '" + id + "' is disabled").Translate() });
                }

                // Script tasks run a process asynchronously; fire-and-acknowledge so
                // the request does not block for the script's duration.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Exceptions are caught and logged here because no caller awaits this
                        // task. The returned result is discarded.
                        await _taskExecutionService.RunTaskAsync(id, TaskTrigger.Manual);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Manual run of task {TaskId} failed", id);
                    }
                });

                // chatId is 0 because the run is not awaited, so any chat it opens is unknown when
                // the response is sent.
                return Ok(new { success = true, started = true, chatId = 0, output = "Task started; see logs".Translate() });
            }

            // Non-script tasks are awaited so that the response can carry the new chat id, or the
            // error from a failed result.
            var result = await _taskExecutionService.RunTaskAsync(id, TaskTrigger.Manual);
            if (!result.Success)
            {
                return BadRequest(new { success = false, chatId = 0, output = result.Error.Translate() });
            }

            return Ok(new { success = true, chatId = result.ChatId, output = "Task started in a new chat".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to run task {TaskId}", id);
            return StatusCode(500, new { success = false, error = "Failed to run task".Translate() });
        }
    }

    /// <summary>
    /// Run a task's shell/Python script once synchronously and return its exit code
    /// and captured stdout/stderr, without saving the task or running its AI action.
    /// </summary>
    [HttpPost("script/test")]
    public async Task<IActionResult> TestScript([FromBody] TaskScriptTestRequest request)
    {
        try
        {
            if (request == null)
            {
                return BadRequest(new { error = "Request body is required".Translate() });
            }

            // Checks run in order (type, path, timeout) and the first failure is returned. Only
            // the parse outcome is used here; the type stored below is the request text, trimmed
            // and lower-cased.
            if (!TaskScriptTypes.TryParse(request.Type, out _))
            {
                return BadRequest(new { error = "Script type is invalid: must be shell or python".Translate() });
            }

            if (string.IsNullOrWhiteSpace(request.Path))
            {
                return BadRequest(new { error = "Script path is required".Translate() });
            }

            // 1440 minutes is one day. Zero, negative and larger values are rejected.
            if (request.TimeoutMinutes < 1
                || request.TimeoutMinutes > 1440)
            {
                return BadRequest(new { error = "Timeout must be between 1 and 1440 minutes".Translate() });
            }

            var scriptConfig = new TaskScriptConfig
            {
                Type = request.Type.Trim().ToLowerInvariant(),
                Path = request.Path.Trim(),
                TimeoutMinutes = request.TimeoutMinutes
            };

            // With CancellationToken.None, an aborted HTTP request does not cancel the script run.
            var result = await _taskScriptRunner.RunAsync(request.TaskId, scriptConfig, CancellationToken.None);

            // Each stream is capped on its own at 65536 characters. truncated is true when either
            // stream was cut.
            var (stdout, stdoutTruncated) = Truncate(result.Stdout, 65536);
            var (stderr, stderrTruncated) = Truncate(result.Stderr, 65536);

            _logger.LogInformation(
                "Task {TaskId} script test {Path}: exit code {ExitCode} in {DurationMs} ms",
                request.TaskId, request.Path, result.ExitCode, result.DurationMs);

            return Ok(new
            {
                started = result.Started,
                exitCode = result.ExitCode,
                timedOut = result.TimedOut,
                durationMs = result.DurationMs,
                stdout,
                stderr,
                truncated = stdoutTruncated || stderrTruncated
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to test script for task {TaskId}", request?.TaskId);
            return StatusCode(500, new { error = "Failed to test script".Translate() });
        }
    }

    /// <summary>
    /// Get recent script run history.
    /// </summary>
    [HttpGet("logs")]
    public IActionResult GetScriptLogs([FromQuery] string? taskId, [FromQuery] int limit = 200)
    {
        try
        {
            // A limit of 0 becomes 1, and 5000 becomes 1000. A null taskId is passed on unchanged.
            var clampedLimit = Math.Clamp(limit, 1, 1000);
            var records = _taskRunLogStore.List(taskId, clampedLimit);
            return Ok(new { records });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get task script logs");
            return StatusCode(500, new { error = "Failed to get task script logs".Translate() });
        }
    }

    /// <summary>
    /// Return the raw captured stdout/stderr of a single run.
    /// </summary>
    [HttpGet("logs/{recordId}/output")]
    public IActionResult GetScriptLogOutput(string recordId)
    {
        try
        {
            var record = _taskRunLogStore.Get(recordId);
            // A record without an output path is treated the same as a missing record.
            if (record == null || string.IsNullOrEmpty(record.OutputPath))
            {
                return NotFound(new { error = "Run record or its output not found".Translate() });
            }

            var output = _taskRunLogStore.ReadOutput(record);
            // Empty output also gets a 404 with the same message, so the caller cannot tell a
            // missing record from an empty capture.
            if (output.Length == 0)
            {
                return NotFound(new { error = "Run record or its output not found".Translate() });
            }

            // Sent as raw UTF-8 text rather than JSON.
            return Content(output, "text/plain; charset=utf-8");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get task script log output {RecordId}", recordId);
            return StatusCode(500, new { error = "Failed to get task script log output".Translate() });
        }
    }

    /// <summary>
    /// Cuts value to its first maxLength characters and appends "… (truncated)", so a cut result is
    /// longer than maxLength. Null becomes empty and is not flagged. For example, a 70000-character
    /// stdout with maxLength 65536 gives 65536 characters plus the suffix and true, while a
    /// 100-character stdout comes back unchanged with false.
    /// </summary>
    private static (string Content, bool Truncated) Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return (value ?? string.Empty, false);
        }

        return (value.Substring(0, maxLength) + "… (truncated)", true);
    }

    /// <summary>
    /// Toggle a task enabled/disabled.
    /// </summary>
    [HttpPost("{id}/toggle")]
    public async Task<IActionResult> ToggleTask(string id)
    {
        try
        {
            // Both are set only inside the callback. When the id is missing, the callback returns
            // the settings untouched and found stays false, which leads to a 404 with no build and
            // no broadcast.
            var enabled = false;
            var found = false;
            _tasksSettingsService.Update(yml =>
            {
                if (!yml.Tasks!.TryGetValue(id, out var task))
                {
                    return yml;
                }
                found = true;
                // enabled holds the state after the flip, and that state is what the response
                // returns.
                task.Enabled = !task.Enabled;
                enabled = task.Enabled;
                return yml;
            });

            if (!found)
            {
                return NotFound(new { error = "Task '{id}' not found".Translate(null, new Dictionary<string, string> { ["id"] = id }) });
            }

            _ = Task.Delay(300).ContinueWith(_ =>
                _buildService.TriggerValidationBuild("tasks.yml"));

            await BroadcastTasksConfigChangedAsync();

            _logger.LogInformation("Task {TaskId} toggled to {Enabled}", id, enabled);
            return Ok(new { enabled });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle task {TaskId}", id);
            return StatusCode(500, new { error = "Failed to toggle task".Translate() });
        }
    }

    /// <summary>
    /// Gathers problems into two lists. ValidateTaskId checks the id, then ValidateTask checks the
    /// config along with the project root. Both receive tasks.yml and a README anchor under the
    /// brand's folder name for their messages. Errors make SaveTask reject the request; warnings
    /// are only passed back.
    /// </summary>
    private (List<string> Errors, List<string> Warnings) ValidateTaskConfig(string id, TaskConfig config)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var fileName = "tasks.yml";
        var reportUrl = BrandService.Current.CurrentBrand.FolderName + "/README.md#tasksyml";
        TasksYmlSemantics.ValidateTaskId(id, fileName, reportUrl, errors);
        TasksYmlSemantics.ValidateTask(id, config, fileName, reportUrl, _projectSettingsService.GetProjectRoot(), errors, warnings);
        return (errors, warnings);
    }

    /// <summary>
    /// Failures are logged and swallowed, so a send error cannot turn a completed save, delete or
    /// toggle into a 500. The payload carries no task data, only a UTC timestamp.
    /// </summary>
    private async Task BroadcastTasksConfigChangedAsync()
    {
        try
        {
            await _hubContext.Clients.All.SendAsync("tasksConfigChanged", new
            {
                timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast tasks config change");
        }
    }
}

/// <summary>
/// Body of SaveTask, which TaskConfigMapper turns into a TaskConfig. The initializers act as
/// defaults for any property the JSON leaves out: enabled on, chat "always", output-path passing
/// and execution logging on, and no script.
/// </summary>
public class TaskConfigDto
{
    public string Title { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public TaskScriptConfigDto? Script { get; set; }
    public string Chat { get; set; } = "always";
    public List<string> ChatTriggers { get; set; } = new();
    public bool PassOutputPath { get; set; } = true;
    public bool LogExecution { get; set; } = true;
    public string Model { get; set; } = string.Empty;
    public string Skill { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public List<TaskScheduleEntryDto> Schedule { get; set; } = new();
    public string Timezone { get; set; } = string.Empty;
    public string Bot { get; set; } = string.Empty;
}

public class TaskScriptConfigDto
{
    public string Type { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 15 minutes when left out. SaveTask validates it through ValidateTaskConfig; the
    /// inline 1 to 1440 check belongs only to TestScript.
    /// </summary>
    public int TimeoutMinutes { get; set; } = 15;
}

public class TaskScheduleEntryDto
{
    public List<int> Days { get; set; } = new();
    public List<string> Times { get; set; } = new();
}
