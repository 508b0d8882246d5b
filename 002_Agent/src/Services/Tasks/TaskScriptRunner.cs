/*
 * Runs one task script as a child process and reports how it ended. RunAsync checks the type and
 * the path first and returns with Started false when either fails. Otherwise it starts bash or
 * python3 with the script path as the only argument and collects stdout and stderr lines through
 * event handlers into shared builders. It waits for exit under a timeout linked to the caller's
 * token and kills the whole process tree on timeout or cancellation. Last, it copies the collected
 * text and timing into a TaskScriptResult.
 */
using System.Diagnostics;
using System.Text;
using Agent.Models;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Tasks;

/// <summary>
/// Runs a task script (<c>bash</c> for shell, <c>python3</c> for python) from the project root,
/// capturing stdout and stderr, and kills it when it outlives its timeout.
/// </summary>
public class TaskScriptRunner
{
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly ILogger<TaskScriptRunner> _logger;

    public TaskScriptRunner(ProjectSettingsService projectSettingsService, ILogger<TaskScriptRunner> logger)
    {
        _projectSettingsService = projectSettingsService;
        _logger = logger;
    }

    public async Task<TaskScriptResult> RunAsync(string taskId, TaskScriptConfig script, CancellationToken cancellationToken)
    {
        var result = new TaskScriptResult();
        // Unknown types return before any process exists, so Started stays false and ExitCode
        // stays 0.
        if (!TaskScriptTypes.TryParse(script.Type, out var type))
        {
            result.Error = $"Unknown script type '{script.Type}'";
            return result;
        }

        var projectRoot = _projectSettingsService.GetProjectRoot();
        // Relative paths are resolved against the project root and absolute ones are kept; a null
        // path resolves to the root directory itself, which File.Exists rejects as not found.
        var fullPath = Path.GetFullPath(script.Path ?? string.Empty, projectRoot);
        if (!File.Exists(fullPath))
        {
            result.Error = $"Script not found: {script.Path}";
            return result;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = type == TaskScriptType.Python ? "python3" : "bash",
            WorkingDirectory = projectRoot,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // ArgumentList passes the path as one argument, so spaces in it need no quoting.
        startInfo.ArgumentList.Add(fullPath);
        // The script can read its task id from the TASK_ID environment variable; a null id becomes
        // an empty value.
        startInfo.Environment["TASK_ID"] = taskId ?? string.Empty;

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        var combined = new StringBuilder();
        var stopwatch = Stopwatch.StartNew();
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) =>
        {
            // A null Data marks the end of the stream and adds nothing.
            if (e.Data == null) return;
            // Both handlers run on reader threads that can overlap, so they share one lock, and
            // combined keeps the order in which lines arrived from either stream.
            lock (combined)
            {
                stdout.AppendLine(e.Data);
                combined.AppendLine(e.Data);
            }
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (combined)
            {
                stderr.AppendLine(e.Data);
                combined.AppendLine(e.Data);
            }
        };

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start script {Path} for task {TaskId}", script.Path, taskId);
            result.Error = $"Failed to start script: {ex.Message}";
            return result;
        }

        // Reading starts only after Start has succeeded; the handlers fire from here on.
        result.Started = true;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The timeout is validated to 1..1440 minutes; anything below 1 still gets one minute.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Example: TimeoutMinutes 15 allows 15 minutes, while 0 or -3 allows 1.
        timeout.CancelAfter(TimeSpan.FromMinutes(Math.Max(1, script.TimeoutMinutes)));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
            result.ExitCode = process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The whole tree is killed so that child processes the script started do not
                // outlive it.
                process.Kill(entireProcessTree: true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to kill script {Path} for task {TaskId}", script.Path, taskId);
            }

            // The linked token fires for either reason; if the caller's own token is not
            // cancelled, the timeout caused it.
            result.TimedOut = !cancellationToken.IsCancellationRequested;
            result.ExitCode = -1;
            result.Error = result.TimedOut
                ? $"Script timed out after {Math.Max(1, script.TimeoutMinutes)} minute(s)"
                : "Script was cancelled";
        }

        // Lets the asynchronous readers drain what the process wrote before it ended.
        try
        {
            // Bounded to 5 s; when that runs out the TimeoutException is swallowed and the output
            // captured so far is returned.
            await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (TimeoutException)
        {
        }

        stopwatch.Stop();
        // The duration includes the drain wait above.
        result.DurationMs = stopwatch.ElapsedMilliseconds;
        // Taken under the same lock, since a late line may still be arriving.
        lock (combined)
        {
            result.Stdout = stdout.ToString();
            result.Stderr = stderr.ToString();
            result.CombinedOutput = combined.ToString();
        }

        _logger.LogInformation("Task {TaskId} script {Path} exited with {ExitCode} after {DurationMs} ms (timed out: {TimedOut})",
            taskId, script.Path, result.ExitCode, result.DurationMs, result.TimedOut);
        return result;
    }
}
