/*
 * Keeps each chat's time in two parts under one lock: a recorded millisecond total, and the UTC
 * start of a running clock while the chat is processing. The reported total is the recorded part
 * plus the time elapsed since that start. Each state change calls Notify, which reads the total
 * and the processing flag and raises OnTotalTimeUpdated, and the constructor wires that event to
 * the broadcaster. Loading replaces the recorded total rather than adding to it, so time added
 * before a load is lost.
 */
using Agent.Data.NHibernate;

namespace Agent.Services;

/// <summary>
/// Per-chat processing time: the chat's stored total plus the time since the current turn (or its
/// last reported message) began. Every change is pushed to the chat's clients as timerUpdate.
/// </summary>
public class TotalTimeTracker : ITotalTimeTracker
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TotalTimeTracker> _logger;
    private readonly Lock _lock = new();
    /// <summary>
    /// A chat with no entry counts as 0 ms recorded.
    /// </summary>
    private readonly Dictionary<int, long> _recordedMs = new();
    /// <summary>
    /// An entry here means the chat is processing.
    /// </summary>
    private readonly Dictionary<int, DateTime> _runningSince = new();

    public event Action<int, TimeSpan, bool>? OnTotalTimeUpdated;

    public TotalTimeTracker(IServiceScopeFactory scopeFactory, EventBroadcastService eventBroadcastService, ILogger<TotalTimeTracker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        // The broadcast task is discarded, so raising the event never waits for the send.
        OnTotalTimeUpdated += (chatId, total, isProcessing) =>
            _ = eventBroadcastService.BroadcastTimerUpdateAsync(chatId, Format(total), (long)total.TotalMilliseconds, isProcessing);
    }

    public void StartProcessing(int chatId)
    {
        lock (_lock)
        {
            // Starting a chat that is already running moves its start to now, and the elapsed time
            // that was not yet recorded is dropped.
            _runningSince[chatId] = DateTime.UtcNow;
        }
        // Notify runs after the lock is released, so handlers never run while it is held.
        Notify(chatId);
    }

    public void StopProcessing(int chatId)
    {
        bool wasRunning;
        lock (_lock)
        {
            // The elapsed time is dropped, not added to the recorded total. Notify fires only if
            // the clock was actually running.
            wasRunning = _runningSince.Remove(chatId);
        }
        if (wasRunning)
        {
            Notify(chatId);
        }
    }

    /// <summary>
    /// An existing start time is kept, unlike StartProcessing, which resets it.
    /// </summary>
    public void EnsureProcessing(int chatId)
    {
        lock (_lock)
        {
            if (_runningSince.ContainsKey(chatId))
            {
                return;
            }
        }
        StartProcessing(chatId);
    }

    /// <summary>
    /// A reported message's time joins the recorded total and the running clock restarts, so the
    /// same span is not counted twice.
    /// </summary>
    public void AddMessageProcessingTime(int chatId, long processingTimeMs)
    {
        lock (_lock)
        {
            // A recorded total of 1500 plus a report of 2000 gives 3500, and the running clock
            // restarts from now.
            _recordedMs[chatId] = _recordedMs.GetValueOrDefault(chatId) + processingTimeMs;
            if (_runningSince.ContainsKey(chatId))
            {
                _runningSince[chatId] = DateTime.UtcNow;
            }
        }
        Notify(chatId);
    }

    /// <summary>
    /// Takes the chat's stored TotalProcessingTimeMs as the recorded total.
    /// </summary>
    public void LoadChatProcessingTimes(int chatId)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
            var stored = context.ChatsNoCache.Where(c => c.Id == chatId).Select(c => c.TotalProcessingTimeMs).ToList();
            // When no chat has this id, the recorded total is left unchanged.
            if (stored.Count > 0)
            {
                lock (_lock)
                {
                    _recordedMs[chatId] = stored[0];
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the recorded total keeps its earlier value.
            _logger.LogWarning(ex, "Failed to load processing time for chat {ChatId}", chatId);
        }
    }

    public TimeSpan GetTotalTime(int chatId)
    {
        lock (_lock)
        {
            var total = _recordedMs.GetValueOrDefault(chatId);
            if (_runningSince.TryGetValue(chatId, out var since))
            {
                // A recorded total of 3500 with a start 1.2 s ago gives 4700 ms.
                total += (long)(DateTime.UtcNow - since).TotalMilliseconds;
            }
            return TimeSpan.FromMilliseconds(total);
        }
    }

    public bool IsProcessing(int chatId)
    {
        lock (_lock)
        {
            return _runningSince.ContainsKey(chatId);
        }
    }

    private void Notify(int chatId)
    {
        OnTotalTimeUpdated?.Invoke(chatId, GetTotalTime(chatId), IsProcessing(chatId));
    }

    /// <summary>
    /// TotalHours lets hours pass 24, so 26 h 5 min 9 s becomes "26:05:09".
    /// </summary>
    private static string Format(TimeSpan total) =>
        $"{(int)total.TotalHours:D2}:{total.Minutes:D2}:{total.Seconds:D2}";
}
