/*
 * Runs enabled tasks on their schedules from a hosted background loop. The loop keeps a map from
 * task id to next due time, rebuilt by Plan whenever the replan flag is set (at start and after
 * OnConfigChanged). It fires each entry whose time has passed as a detached RunTaskAsync call and
 * moves that entry to its following occurrence. It then sleeps until the earliest entry, at most
 * MaxSleep, or until OnConfigChanged releases the semaphore. Other threads only set the flag and
 * signal; only the loop touches the map.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Tasks;

/// <summary>
/// Fires scheduled task runs: keeps the next occurrence of every enabled, scheduled task (from
/// <see cref="ScheduleCalculator.GetNextOccurrenceUtc"/>) and starts <see cref="TaskExecutionService.RunTaskAsync"/>
/// with <see cref="TaskTrigger.Scheduled"/> when it is due. tasks.yml changes re-plan the schedule.
/// </summary>
public class TaskSchedulerService : BackgroundService
{
    /// <summary>
    /// Longest sleep between checks, so a clock change is noticed within this interval.
    /// </summary>
    private static readonly TimeSpan MaxSleep = TimeSpan.FromSeconds(30);

    private readonly TasksSettingsService _tasksSettingsService;
    private readonly TaskExecutionService _taskExecutionService;
    private readonly ILogger<TaskSchedulerService> _logger;
    /// <summary>
    /// Task id to next due time in UTC; read and written only by the ExecuteAsync loop, so it needs
    /// no lock.
    /// </summary>
    private readonly Dictionary<string, DateTime> _nextRuns = new();
    /// <summary>
    /// Wake-up signal with a maximum count of 1: OnConfigChanged releases it to cut the loop's
    /// sleep short, and several changes before the loop wakes collapse into one wake-up.
    /// </summary>
    private readonly SemaphoreSlim _configChanged = new(0, 1);
    /// <summary>
    /// Starts true so the first loop pass plans; volatile because OnConfigChanged sets it from
    /// another thread.
    /// </summary>
    private volatile bool _replan = true;

    public TaskSchedulerService(
        TasksSettingsService tasksSettingsService,
        TaskExecutionService taskExecutionService,
        ILogger<TaskSchedulerService> logger)
    {
        _tasksSettingsService = tasksSettingsService;
        _taskExecutionService = taskExecutionService;
        _logger = logger;
    }

    /// <summary>
    /// Called when tasks.yml changed: the schedule is planned again from the new configuration.
    /// </summary>
    public void OnConfigChanged()
    {
        // The flag is set before the release, so the woken loop sees it on its next pass.
        _replan = true;
        try
        {
            _configChanged.Release();
        }
        catch (SemaphoreFullException)
        {
            // A wake-up is already pending.
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Task scheduler started");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // One clock reading for the whole pass, so planning and the due checks agree.
                var nowUtc = DateTime.UtcNow;
                if (_replan)
                {
                    _replan = false;
                    Plan(nowUtc);
                }

                // ToList copies the entries because the loop body replaces or removes them while
                // iterating.
                foreach (var (taskId, dueUtc) in _nextRuns.ToList())
                {
                    if (dueUtc > nowUtc)
                    {
                        continue;
                    }

                    // The task is read again at fire time, so a task disabled since planning gets
                    // no further entry.
                    var task = _tasksSettingsService.Load().Tasks!.GetValueOrDefault(taskId);
                    // The following occurrence is counted from the due time, not from now; if it
                    // still lies in the past because the loop ran late, the sleep below is clamped
                    // to zero and it fires on the next pass.
                    var next = ScheduleCalculator.GetNextOccurrenceUtc(task, dueUtc);
                    if (next.HasValue && task!.Enabled)
                        _nextRuns[taskId] = next.Value;
                    else
                        _nextRuns.Remove(taskId);

                    _logger.LogInformation("Scheduled run of task {TaskId} due at {DueUtc:o}", taskId, dueUtc);
                    // Started without awaiting and with CancellationToken.None, so a long run
                    // neither delays other due tasks nor is cut off when this loop stops; its
                    // outcome is only logged.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var result = await _taskExecutionService.RunTaskAsync(taskId, TaskTrigger.Scheduled);
                            if (!string.IsNullOrEmpty(result.Error))
                                _logger.LogWarning("Scheduled run of task {TaskId} ended with: {Error}", taskId, result.Error);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Scheduled run of task {TaskId} failed", taskId);
                        }
                    }, CancellationToken.None);
                }

                // Example: the earliest entry due in 12 s gives a 12 s sleep, one due in 2 minutes
                // is capped at 30 s, and an overdue one gives zero.
                var sleep = MaxSleep;
                if (_nextRuns.Count > 0)
                {
                    // Measured against a fresh clock reading because firing the runs above took
                    // time.
                    var untilNext = _nextRuns.Values.Min() - DateTime.UtcNow;
                    if (untilNext < sleep)
                        sleep = untilNext < TimeSpan.Zero ? TimeSpan.Zero : untilNext;
                }

                // Returns early when OnConfigChanged signals; the boolean result is not needed
                // because the replan flag carries the reason.
                await _configChanged.WaitAsync(sleep, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Raised by the wait when the host stops.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Task scheduler loop failed");
                // The ContinueWith swallows the cancellation of the 5 s back-off, so stopping
                // during it ends the loop through the while condition instead of an exception.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ContinueWith(_ => { });
            }
        }
    }

    private void Plan(DateTime nowUtc)
    {
        // Planning starts from scratch, so tasks no longer in the file lose their entry.
        _nextRuns.Clear();
        foreach (var (taskId, task) in _tasksSettingsService.Load().Tasks!)
        {
            if (task == null || !task.Enabled)
            {
                continue;
            }

            // Counted from now; a task with no further occurrence gets no entry and is not fired
            // until the next replan.
            var next = ScheduleCalculator.GetNextOccurrenceUtc(task, nowUtc);
            if (next.HasValue)
            {
                _nextRuns[taskId] = next.Value;
                _logger.LogInformation("Task {TaskId} next run at {NextRunUtc:o}", taskId, next.Value);
            }
        }
    }
}
