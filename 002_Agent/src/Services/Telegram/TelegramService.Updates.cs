/*
 * Runs the Telegram bot's lifecycle and its handling of incoming updates. A restart stops the bot,
 * saves the new config and starts again only when enabled with a token. Dispose stops the bot and
 * clears or disposes every per-chat collection. Each TelegramUpdateQueue owns a background worker
 * that merges bursts of message edits into one throttled API call. HandleUpdateAsync checks
 * authorization first, then passes callback queries or messages to their handlers.
 */
using System.Collections.Concurrent;
using Agent.Models;
using Agent.Services.AgentBackends;
using MiniAgent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.StaticFiles;
using Sentry;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace Agent.Services.Telegram;

public partial class TelegramService : IHostedService, IDisposable
{
    /// <summary>
    /// A new DI scope is created for each call and disposed once the stop finishes, so the resolved
    /// AgentBackendManager lives only as long as this call.
    /// </summary>
    private async Task StopChatAsync(int chatId)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var backendManager = scope.ServiceProvider.GetRequiredService<AgentBackendManager>();
        await backendManager.StopInstanceAsync(chatId);
    }

    private string GetWebUrl()
    {
        var url = _config?.WebUrl;
        if (string.IsNullOrWhiteSpace(url))
            url = "http://localhost:5173";
        // A null config or a blank WebUrl falls back to the local default; a URL ending in '/'
        // loses that slash, so callers can append paths without getting "//".
        return url.TrimEnd('/');
    }

    /// <summary>
    /// Only logs the failure and returns a completed task; it does nothing to stop or restart
    /// polling.
    /// </summary>
    private Task HandlePollingErrorAsync(ITelegramBotClient bot, Exception exception, CancellationToken cancellationToken)
    {
        var message = exception is ApiRequestException apiException
            ? $"Telegram API error: {apiException.Message}"
            : $"Telegram polling error: {exception.Message}";
        _logger.LogError(exception, message);
        return Task.CompletedTask;
    }

    public async Task RestartAsync(TelegramBotConfig newConfig)
    {
        // The lock covers only the synchronous stop, because the awaits that follow cannot run
        // inside a lock statement.
        lock (_lifecycleLock)
        {
            StopBot();
        }

        await SaveConfigAsync(newConfig);

        // If the new config is disabled or has a blank token, the bot stays stopped after the
        // save.
        if (newConfig.Enabled && !string.IsNullOrWhiteSpace(newConfig.BotToken))
        {
            await StartBotAsync(CancellationToken.None);
        }
    }

    public void Dispose()
    {
        // The bot is stopped and events are unsubscribed before the collections are cleared, so no
        // new work should arrive while they are torn down.
        StopBot();
        UnsubscribeFromEvents();
        _database?.Dispose();

        foreach (var cts in _typingTimers.Values)
            cts.Dispose();
        _typingTimers.Clear();

        _toolBatches.Clear();
        _pendingQuestions.Clear();

        foreach (var queue in _updateQueues.Values)
            queue.Dispose();
        _updateQueues.Clear();

        foreach (var sem in _chatSemaphores.Values)
            sem.Dispose();
        _chatSemaphores.Clear();

        _lastAssistantText.Clear();
        _pendingFilePaths.Clear();
    }

    private record PendingToolEdit(int MessageId, string Text);

    /// <summary>
    /// Each instance serves one Telegram chat and keeps at most one pending edit, so edits queued
    /// faster than the worker sends them replace each other and only the newest is sent.
    /// </summary>
    private class TelegramUpdateQueue : IDisposable
    {
        private readonly long _telegramChatId;
        private readonly TelegramService _service;
        private readonly SemaphoreSlim _signal = new(0, int.MaxValue);
        private readonly CancellationTokenSource _cts = new();
        private readonly Task _workerTask;
        private readonly Lock _editLock = new();
        private PendingToolEdit? _latestEdit;
        private DateTime _lastApiCall = DateTime.MinValue;

        public TelegramUpdateQueue(long telegramChatId, TelegramService service)
        {
            _telegramChatId = telegramChatId;
            _service = service;
            // The worker starts in the constructor and runs until Dispose cancels _cts.
            _workerTask = RunAsync(_cts.Token);
        }

        /// <summary>
        /// The pending edit is replaced entirely, message id included, so an unsent edit for a
        /// different message is dropped.
        /// </summary>
        public void EnqueueEdit(int messageId, string text)
        {
            lock (_editLock)
            {
                _latestEdit = new PendingToolEdit(messageId, text);
            }
            // Release throws SemaphoreFullException only when the count is already at
            // int.MaxValue; the worker is surely awake then, so the exception is ignored.
            try { _signal.Release(); } catch (SemaphoreFullException) { }
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Each signal wakes the loop once, so the extra signals from a coalesced burst
                    // later find _latestEdit null and send nothing.
                    await _signal.WaitAsync(cancellationToken);

                    // The 250 ms pause lets edits that arrive in quick succession overwrite
                    // _latestEdit before it is read. Five edits within that window produce a
                    // single API call.
                    await Task.Delay(250, cancellationToken);

                    PendingToolEdit? edit;
                    lock (_editLock)
                    {
                        // The edit is taken and cleared under the same lock EnqueueEdit uses, so
                        // no new edit is lost between the read and the reset.
                        edit = _latestEdit;
                        _latestEdit = null;
                    }

                    if (edit != null)
                    {
                        await ThrottleAsync(cancellationToken);
                        try
                        {
                            // The request gets CancellationToken.None, so shutdown cancels the
                            // waits but not an edit already in flight.
                            await _service._botClient.EditMessageText(_telegramChatId, edit.MessageId, edit.Text, cancellationToken: CancellationToken.None);
                        }
                        catch (ApiRequestException ex) when (ex.ErrorCode == 400 && ex.Message.Contains("message is not modified"))
                        {
                            // Content unchanged — no-op
                        }
                        catch (ApiRequestException ex) when (ex.ErrorCode == 429)
                        {
                            // A rate-limited edit is not retried. The loop pauses 2 s, and any
                            // newer enqueued edit is sent on a later pass.
                            _service._logger.LogWarning("Telegram rate limit on tool batch edit. Waiting 2s.");
                            await Task.Delay(2000, cancellationToken);
                        }
                        catch (ApiRequestException ex) when (ex.ErrorCode == 403)
                        {
                            // Bot no longer allowed in this chat — stop this worker
                            return;
                        }
                        catch (OperationCanceledException)
                        {
                            // Ends the worker if the edit call itself is canceled.
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is logged and the loop goes on to the next signal.
                            _service._logger.LogWarning(ex, "Failed to edit tool batch message for Telegram");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown
            }
        }

        /// <summary>
        /// Keeps at least 1000 ms between edit calls. If the last call was 300 ms ago, this waits
        /// 700 ms. On the first call _lastApiCall is DateTime.MinValue, so elapsed is huge and
        /// there is no wait.
        /// </summary>
        private async Task ThrottleAsync(CancellationToken cancellationToken)
        {
            var elapsed = (DateTime.UtcNow - _lastApiCall).TotalMilliseconds;
            if (elapsed < 1000)
            {
                var delay = 1000 - (int)elapsed;
                await Task.Delay(delay, cancellationToken);
            }
            // The timestamp is taken after the wait but before the edit request, so the spacing is
            // measured between the starts of the calls.
            _lastApiCall = DateTime.UtcNow;
        }

        public void Dispose()
        {
            _cts.Cancel();
            _signal.Release();
            // Waits at most 3 s for the worker to finish and ignores any exception from that wait,
            // then disposes the token source and semaphore.
            try { _workerTask?.Wait(TimeSpan.FromSeconds(3)); } catch { }
            _cts.Dispose();
            _signal.Dispose();
        }
    }

    private enum AuthResult { Allowed, Rejected, NotConfigured }

    /// <summary>
    /// Rejected updates are dropped silently. NotConfigured updates reply with the user's id, only
    /// in private chats. Other updates go to the callback or message handler. Every exception is
    /// logged here, so it does not leave this handler.
    /// </summary>
    private async Task HandleUpdateAsync(ITelegramBotClient bot, Update update, CancellationToken cancellationToken)
    {
        try
        {
            // Check authorization
            var authResult = CheckAuthorization(update);
            if (authResult == AuthResult.Rejected)
            {
                // Answer callback to remove loading spinner
                if (update.CallbackQuery != null)
                {
                    // The callback is answered even when rejected, so the client's loading spinner
                    // stops; errors from stale queries are ignored.
                    try { await bot.AnswerCallbackQuery(update.CallbackQuery.Id, cancellationToken: cancellationToken); }
                    catch { /* ignore stale query errors */ }
                }
                return;
            }

            if (authResult == AuthResult.NotConfigured)
            {
                // Bot not configured for public access — tell the user their ID
                var fromUser = update.Message?.From ?? update.CallbackQuery?.From;
                // For a callback, the chat type comes from the message the button belongs to.
                // Group chats and updates without a sender get no reply.
                var chatType = update.Message?.Chat.Type ?? update.CallbackQuery?.Message?.Chat.Type;

                if (fromUser != null && chatType == ChatType.Private)
                {
                    var chat = update.Message?.Chat.Id ?? update.CallbackQuery?.Message?.Chat.Id;
                    if (chat != null)
                    {
                        // The template is translated with the sender's id put into {userId} and
                        // sent as Markdown, so the id shows as code.
                        await SendMessageSafeAsync(chat.Value,
                            ("🔒 Bot is not configured for public access.\n\n" +
                            "Your Telegram user ID: `{userId}`\n\n" +
                            "Ask the administrator to add this ID to the \"Allowed User IDs\" list in Telegram Bot settings.").Translate(null, new Dictionary<string, string>
                            {
                                ["userId"] = fromUser.Id.ToString()
                            }),
                            ParseMode.Markdown);
                    }
                }

                // Answer callback to remove loading spinner
                if (update.CallbackQuery != null)
                {
                    try { await bot.AnswerCallbackQuery(update.CallbackQuery.Id, cancellationToken: cancellationToken); }
                    catch { /* ignore stale query errors */ }
                }
                return;
            }

            // Callback queries are checked before messages. Updates with neither are ignored.
            if (update.CallbackQuery != null)
            {
                await HandleCallbackQueryAsync(bot, update.CallbackQuery, cancellationToken);
            }
            else if (update.Message is { } message)
            {
                await HandleMessageAsync(bot, message, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling Telegram update");
        }
    }
}
