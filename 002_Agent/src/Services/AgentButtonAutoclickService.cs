/*
 * Keeps one in-memory AutoclickState per chat, message and button and uses it to fire an agent
 * button's autoclick on a server timer, so the click happens with no browser open. TrySchedule
 * checks settings and peak hours, records the schedule, starts a one-shot timer and broadcasts a
 * countdown. TryCancel stops that timer while it is still pending. When the timer fires, FireAsync
 * re-reads the message and rechecks the button and any cancellation. It must then win TryClaim
 * before sending through the execution service, so a browser click that claimed first suppresses
 * it. A five-minute sweep drops states older than thirty minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Agent.Data;
using Agent.Helpers;
using Agent.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Services
{
    /// <summary>
    /// Fires agent button autoclicks server-side, on a timer thread, independent of any browser tab.
    /// </summary>
    public class AgentButtonAutoclickService : IDisposable
    {
        private readonly EventBroadcastService _eventBroadcastService;
        private readonly ILogger<AgentButtonAutoclickService> _logger;
        private readonly ModelService _modelService;
        private readonly SettingsService _settingsService;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Keyed by MakeKey and shared by scheduling, cancellation, claiming and the timer
        /// callbacks; each state object is also the lock that guards its own fields.
        /// </summary>
        private readonly ConcurrentDictionary<string, AutoclickState> _autoclickStates = new();
        /// <summary>
        /// Sweeps _autoclickStates every five minutes, with the first run five minutes after
        /// construction.
        /// </summary>
        private readonly Timer _cleanupTimer;

        public AgentButtonAutoclickService(
            EventBroadcastService eventBroadcastService,
            ILogger<AgentButtonAutoclickService> logger,
            ModelService modelService,
            SettingsService settingsService,
            IServiceProvider serviceProvider)
        {
            _eventBroadcastService = eventBroadcastService;
            _logger = logger;
            _modelService = modelService;
            _settingsService = settingsService;
            _serviceProvider = serviceProvider;
            _cleanupTimer = new Timer(_ => CleanupOldStates(), null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// For chat 7, message 42 and button 0 the key is 7:42:0, so the same three numbers always
        /// reach the same state entry.
        /// </summary>
        private static string MakeKey(int chatId, int messageId, int buttonIndex) =>
            $"{chatId}:{messageId}:{buttonIndex}";

        /// <summary>
        /// Atomically claims exclusive ownership of a button click, whether it happens from a browser
        /// that clicked ahead of time or from the server-side timer firing. Exactly one party ever
        /// receives <c>true</c> per (chat, message, button), which is what keeps the autoclick from
        /// producing two messages when both codepaths decide to send at once.
        /// </summary>
        public bool TryClaim(int chatId, int messageId, int buttonIndex, out AutoclickState state)
        {
            var key = MakeKey(chatId, messageId, buttonIndex);
            // Under contention GetOrAdd may build a throwaway state, but every caller gets back
            // the single instance stored in the dictionary, which is what makes locking on it
            // meaningful.
            state = _autoclickStates.GetOrAdd(key, _ => new AutoclickState
            {
                ChatId = chatId,
                MessageId = messageId,
                ButtonIndex = buttonIndex
            });

            // Fast path without the lock: ClaimedAt is only ever set, never reset, so a set value
            // already means the claim is lost.
            if (state.ClaimedAt != default)
            {
                return false;
            }

            lock (state)
            {
                // Rechecked inside the lock because another thread may have claimed between the
                // first check and taking the lock.
                if (state.ClaimedAt != default)
                {
                    return false;
                }

                state.ClaimedAt = DateTime.UtcNow;
                return true;
            }
        }

        /// <summary>
        /// Schedules the server-side autoclick for a button. The timer's delay is the per-button
        /// <c>autoclick.delay</c> attribute when set, otherwise the one configured in settings.
        /// No-ops (returning false) when autoclick mode is off, the chat is blocked for being in
        /// peak hours, or the click was already scheduled or claimed.
        /// </summary>
        public bool TrySchedule(int chatId, int messageId, int buttonIndex, AgentButton button)
        {
            // The autoClickMode setting counts as on when it is absent.
            if (!IsAutoclickEnabled())
            {
                _logger.LogInformation("Server-side autoclick skipped: autoclick is turned off, chat {ChatId} message {MessageId} button {ButtonIndex} stays manually clickable", chatId, messageId, buttonIndex);
                return false;
            }

            if (IsBlockedByPeakHours(chatId))
            {
                _logger.LogInformation("Server-side autoclick skipped: chat {ChatId} model is inside its peak hours and autoclick during peak hours is off", chatId);
                return false;
            }

            var key = MakeKey(chatId, messageId, buttonIndex);
            var state = _autoclickStates.GetOrAdd(key, _ => new AutoclickState
            {
                ChatId = chatId,
                MessageId = messageId,
                ButtonIndex = buttonIndex
            });

            // An existing schedule or claim means this button was already handled, so repeated
            // calls for the same message do nothing.
            if (state.ScheduledAt != default || state.ClaimedAt != default)
            {
                return false;
            }

            // A delay set on the button wins over the setting, and Math.Max keeps at least one
            // second either way. Example: with no button delay and a setting of 5000,
            // GetConfiguredDelaySeconds clamps to 3600 seconds.
            var delaySeconds = Math.Max(1, button.AutoclickDelay ?? GetConfiguredDelaySeconds());

            lock (state)
            {
                // Rechecked under the lock so two concurrent schedulers cannot both create a timer
                // for the same button.
                if (state.ScheduledAt != default || state.ClaimedAt != default)
                {
                    return false;
                }

                state.ScheduledAt = DateTime.UtcNow;
                state.Button = button;
                // One-shot timer with an infinite period. The callback discards the FireAsync
                // task, so FireAsync handles its own errors.
                state.PendingTimer = new Timer(
                    timerState => { _ = FireAsync(chatId, messageId, buttonIndex); },
                    null,
                    TimeSpan.FromSeconds(delaySeconds),
                    Timeout.InfiniteTimeSpan);
            }

            // The countdown broadcast is not awaited, so scheduling returns without waiting on
            // clients.
            _ = _eventBroadcastService.BroadcastAgentButtonAutoclickCountdownAsync(chatId, messageId, buttonIndex, delaySeconds);
            return true;
        }

        private bool IsAutoclickEnabled() =>
            _settingsService.GetBoolSettingAsync("autoClickMode", true).GetAwaiter().GetResult();

        private bool IsBlockedByPeakHours(int chatId)
        {
            // Peak hours block the click only when autoclickDuringPeakHours is set to false; its
            // default is true.
            var allowDuringPeakHours = _settingsService.GetBoolSettingAsync("autoclickDuringPeakHours", true).GetAwaiter().GetResult();
            if (allowDuringPeakHours)
            {
                return false;
            }

            // ChatService is resolved from the provider at call time rather than injected.
            var chatService = _serviceProvider.GetRequiredService<ChatService>();
            var model = chatService.GetChatById(chatId)?.Model;
            // With no model on the chat, the selectedModel setting is used, and then the literal
            // default.
            if (string.IsNullOrEmpty(model))
            {
                model = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString() ?? "default";
            }

            var resolvedModel = _modelService.ResolveVariables(model);
            // Peak hours and days come from the model's resolved variables; a missing key leaves
            // the value null and it is passed on as is.
            resolvedModel.TryGetValue("MODEL_PEAK_HOURS", out var peakHours);
            resolvedModel.TryGetValue("MODEL_PEAK_DAYS", out var peakDays);

            return PeakHours.IsInPeakPeriod(peakHours, peakDays, DateTime.UtcNow);
        }

        private int GetConfiguredDelaySeconds()
        {
            var raw = _settingsService.GetSettingAsync("autoclickDelaySeconds").GetAwaiter().GetResult()?.ToString();
            // A missing or unparsable value gives 15 seconds, and parsed values are clamped to 1
            // through 3600, so 0 becomes 1.
            return int.TryParse(raw, out var seconds) ? Math.Max(1, Math.Min(seconds, 3600)) : 15;
        }

        /// <summary>
        /// Cancels a still-scheduled button click. Returns true when the timer was going to fire and
        /// was cancelled. Returns false when nothing was scheduled, or the click was already claimed
        /// or cancelled.
        /// </summary>
        public bool TryCancel(int chatId, int messageId, int buttonIndex)
        {
            var key = MakeKey(chatId, messageId, buttonIndex);
            if (!_autoclickStates.TryGetValue(key, out var state))
            {
                return false;
            }

            lock (state)
            {
                // Only a scheduled, unclaimed and not yet cancelled click can be cancelled; once
                // the timer or a browser has claimed it, the send is under way.
                if (state.ScheduledAt == default || state.ClaimedAt != default || state.CancelledAt != default)
                {
                    return false;
                }

                state.CancelledAt = DateTime.UtcNow;
                // Disposing stops a timer callback that has not started; FireAsync also checks
                // CancelledAt in case its callback had already begun.
                state.PendingTimer?.Dispose();
                state.PendingTimer = null;
                return true;
            }
        }

        /// <summary>
        /// Runs on a timer thread. It validates against the stored message rather than the
        /// scheduled button object, then claims and executes. Every exception is logged and
        /// swallowed, since nothing awaits this task.
        /// </summary>
        private async Task FireAsync(int chatId, int messageId, int buttonIndex)
        {
            var key = MakeKey(chatId, messageId, buttonIndex);
            try
            {
                var chatService = _serviceProvider.GetRequiredService<ChatService>();
                var message = chatService.GetMessageById(messageId);
                if (message == null || message.Content is not AssistantMessageContent)
                {
                    _logger.LogWarning("Server-side autoclick skipped: message {MessageId} in chat {ChatId} not found or not an assistant message", messageId, chatId);
                    return;
                }

                // Buttons are parsed again from the current message, so a message that no longer
                // has the button, or no longer marks it autoclick, stops the click.
                var buttons = AgentButtonParser.Extract(message).Item2;
                if (buttonIndex >= buttons.Count || !buttons[buttonIndex].Autoclick)
                {
                    _logger.LogWarning("Server-side autoclick skipped: button {ButtonIndex} of message {MessageId} in chat {ChatId} is out of range or no longer has autoclick enabled", buttonIndex, messageId, chatId);
                    return;
                }

                // Cancellation is checked before claiming so that a cancelled click never takes
                // the claim.
                if (_autoclickStates.TryGetValue(key, out var existing) && existing.CancelledAt != default)
                {
                    _logger.LogInformation("Server-side autoclick skipped: chat {ChatId} message {MessageId} button {ButtonIndex} was cancelled", chatId, messageId, buttonIndex);
                    return;
                }

                // TryClaim is the one gate shared with browser clicks; losing it means the other
                // side already handled the button.
                if (!TryClaim(chatId, messageId, buttonIndex, out var state))
                {
                    _logger.LogInformation("Server-side autoclick skipped: chat {ChatId} message {MessageId} button {ButtonIndex} was already claimed", chatId, messageId, buttonIndex);
                    return;
                }

                var button = buttons[buttonIndex];
                int? newChatId = null;

                // Only the send action executes; any other action still holds the claim, records a
                // result with no new chat and broadcasts.
                if (button.Action == "send")
                {
                    var executionService = _serviceProvider.GetRequiredService<AgentButtonExecutionService>();
                    var result = await executionService.ExecuteSendAsync(chatId, button);
                    // A failed send leaves newChatId null, just as a send into the same chat does.
                    newChatId = result.Success ? result.NewChatId : null;
                }
                else
                {
                    _logger.LogWarning("Server-side autoclick skipped: unknown action '{Action}' for chat {ChatId} message {MessageId} button {ButtonIndex}", button.Action, chatId, messageId, buttonIndex);
                }

                SetResult(chatId, messageId, buttonIndex, newChatId);
                // Clients learn the outcome, including the id of a new chat when the target was
                // new.
                await _eventBroadcastService.BroadcastAgentButtonAutoclickAsync(chatId, messageId, buttonIndex, newChatId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Server-side autoclick failed for chat {ChatId} message {MessageId} button {ButtonIndex}", chatId, messageId, buttonIndex);
            }
            finally
            {
                // Runs after success, skip and failure alike and releases the one-shot timer; the
                // state entry stays until the cleanup sweep.
                if (_autoclickStates.TryGetValue(key, out var finished))
                {
                    if (finished.PendingTimer != null)
                    {
                        await finished.PendingTimer.DisposeAsync();
                    }

                    finished.PendingTimer = null;
                }
            }
        }

        /// <summary>
        /// Does nothing when no state exists for the key; otherwise it stores a result with Success
        /// true and the given chat id.
        /// </summary>
        public void SetResult(int chatId, int messageId, int buttonIndex, int? newChatId)
        {
            var key = MakeKey(chatId, messageId, buttonIndex);
            if (_autoclickStates.TryGetValue(key, out var state))
            {
                state.Result = new AgentButtonActionResult { Success = true, NewChatId = newChatId };
            }
        }

        private void CleanupOldStates()
        {
            // Thirty-minute cutoff. Claimed entries age from ClaimedAt, and unclaimed scheduled
            // ones, cancelled schedules included, age from ScheduledAt. Entries with neither
            // timestamp are kept.
            var cutoff = DateTime.UtcNow.AddMinutes(-30);
            // A ConcurrentDictionary can be enumerated while entries are removed from it without
            // throwing.
            foreach (var kvp in _autoclickStates)
            {
                var isClaimedAndOld = kvp.Value.ClaimedAt != default && kvp.Value.ClaimedAt < cutoff;
                var isUnclaimedScheduled = kvp.Value.ClaimedAt == default && kvp.Value.ScheduledAt != default && kvp.Value.ScheduledAt < cutoff;
                if (isClaimedAndOld || isUnclaimedScheduled)
                {
                    kvp.Value.PendingTimer?.Dispose();
                    _autoclickStates.TryRemove(kvp.Key, out _);
                }
            }
        }

        public void Dispose()
        {
            _cleanupTimer.Dispose();
        }
    }

    /// <summary>
    /// Mutable per-button record; a default DateTime in ClaimedAt, ScheduledAt or CancelledAt means
    /// that step has not happened.
    /// </summary>
    public class AutoclickState
    {
        public int ChatId { get; set; }
        public int MessageId { get; set; }
        public int ButtonIndex { get; set; }
        public DateTime ClaimedAt { get; set; }
        public AgentButtonActionResult? Result { get; set; }

        /// <summary>
        /// Button scheduled for the server-side autoclick.
        /// </summary>
        public AgentButton? Button { get; set; }

        public DateTime ScheduledAt { get; set; }
        public DateTime CancelledAt { get; set; }
        public Timer? PendingTimer { get; set; }
    }
}
