/*
 * Sets and clears a chat's question and error labels automatically, matching each to a configured
 * label by its English or Russian name. Each public method runs its work through RunGuardedAsync,
 * which lets only one label operation run at a time per chat id and logs failures instead of
 * throwing. Each operation opens its own service scope and database context, loads the chat,
 * changes its Label, saves, and broadcasts the new value. Labels set by hand are kept: assignment
 * only replaces an empty label or one of the two automatic ones, and the clear methods only remove
 * those.
 */
using Agent.Data;
using Agent.Data.NHibernate;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Services;

/// <summary>
/// Automatically assigns the "вопрос" (question) and "ошибка" (error) labels to chats.
/// The label names are resolved by name among the configured labels, and the chat label
/// field is rewritten so the UI reflects the state without manual triage.
/// </summary>
public class ChatAutoLabelService
{
    private readonly ChatLabelsService _chatLabelsService;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ChatAutoLabelService> _logger;

    /// <summary>
    /// One semaphore per chat id. It is static, so all instances share it; an entry is created on a
    /// chat's first use and kept.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, SemaphoreSlim> ChatLabelGates = new();

    public ChatAutoLabelService(
        ChatLabelsService chatLabelsService,
        EventBroadcastService eventBroadcastService,
        IServiceScopeFactory scopeFactory,
        ILogger<ChatAutoLabelService> logger)
    {
        _chatLabelsService = chatLabelsService;
        _eventBroadcastService = eventBroadcastService;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task AssignQuestionLabelAsync(int chatId)
    {
        await RunGuardedAsync(chatId, async () =>
        {
            // Nothing is assigned when no configured label matches either name.
            var name = await ResolveLabelAsync("question", "вопрос");
            if (name is not null)
                await AssignAsync(chatId, name);
        });
    }

    public async Task AssignErrorLabelAsync(int chatId)
    {
        await RunGuardedAsync(chatId, async () =>
        {
            var name = await ResolveLabelAsync("error", "ошибка");
            if (name is not null)
                await AssignAsync(chatId, name);
        });
    }

    public async Task ClearAutoLabelsAsync(int chatId)
    {
        await RunGuardedAsync(chatId, async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (chat is null) return;
            var label = chat.Label;
            // Returns unless the current label equals the resolved question or error label. A
            // resolved null never equals a non-empty label.
            if (string.IsNullOrEmpty(label) ||
                (!string.Equals(label, await ResolveLabelAsync("question", "вопрос"), StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(label, await ResolveLabelAsync("error", "ошибка"), StringComparison.OrdinalIgnoreCase)))
                return;
            chat.Label = null;
            var cleared = label;
            await context.SaveChangesAsync();
            // Broadcasting null tells clients that the chat now has no label.
            await _eventBroadcastService.BroadcastChatLabelChangedAsync(chatId, null);
            _logger.LogInformation("Cleared auto label '{Label}' for continued chat {ChatId}", cleared, chatId);
        });
    }

    public async Task ClearErrorLabelAsync(int chatId)
    {
        await RunGuardedAsync(chatId, async () =>
        {
            var name = await ResolveLabelAsync("error", "ошибка");
            if (name is null) return;

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            // Only the error label is removed here, so a question label or a hand-set label stays.
            if (chat is null || !string.Equals(chat.Label, name, StringComparison.OrdinalIgnoreCase))
                return;
            chat.Label = null;
            await context.SaveChangesAsync();
            await _eventBroadcastService.BroadcastChatLabelChangedAsync(chatId, null);
            _logger.LogInformation("Cleared auto error label for chat {ChatId}", chatId);
        });
    }

    public async Task ClearQuestionLabelAsync(int chatId)
    {
        await RunGuardedAsync(chatId, async () =>
        {
            var name = await ResolveLabelAsync("question", "вопрос");
            if (name is null) return;

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            // Only the question label is removed, so the error label and hand-set labels stay.
            if (chat is null || !string.Equals(chat.Label, name, StringComparison.OrdinalIgnoreCase))
                return;
            chat.Label = null;
            await context.SaveChangesAsync();
            await _eventBroadcastService.BroadcastChatLabelChangedAsync(chatId, null);
            _logger.LogInformation("Cleared auto question label for chat {ChatId}", chatId);
        });
    }

    private async Task RunGuardedAsync(int chatId, Func<Task> action)
    {
        try
        {
            // Getting the gate and waiting on it are inside the outer try, so any failure,
            // including one from the action, is logged as a warning and never reaches the caller.
            var gate = ChatLabelGates.GetOrAdd(chatId, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync();
            try
            {
                await action();
            }
            finally
            {
                // Released in finally, so a failed action does not leave later operations on the
                // same chat waiting.
                gate.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auto labeling failed for chat {ChatId}", chatId);
        }
    }

    private async Task AssignAsync(int chatId, string label)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
        // Skips the save and the broadcast when the chat is not found or already has this label,
        // compared ignoring case.
        if (chat is null || string.Equals(chat.Label, label, StringComparison.OrdinalIgnoreCase))
            return;
        var current = chat.Label;
        // A non-empty label that is neither automatic label was set by hand and is left alone. The
        // question label can replace the error label, and the other way round.
        if (!string.IsNullOrEmpty(current) &&
            !string.Equals(current, await ResolveLabelAsync("question", "вопрос"), StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(current, await ResolveLabelAsync("error", "ошибка"), StringComparison.OrdinalIgnoreCase))
            return;
        chat.Label = label;
        await context.SaveChangesAsync();
        await _eventBroadcastService.BroadcastChatLabelChangedAsync(chatId, label);
        _logger.LogInformation("Assigned auto label '{Label}' to chat {ChatId}", label, chatId);
    }

    private async Task<string?> ResolveLabelAsync(string englishName, string russianName)
    {
        // The configured label list is fetched again on every call.
        var (labels, _, _) = await _chatLabelsService.GetAsync();
        var existing = labels.Labels.Items.Select(i => i.Name).ToList();
        var isRussian = BrandService.Current.CurrentBrand.Locale == "ru-RU";
        // The locale only sets the order of the candidates. The result is the first configured
        // label, in list order, that equals either name ignoring case, returned with its
        // configured spelling. For labels ["Bug", "Ошибка"], resolving error gives "Ошибка"; if
        // neither name is present, the result is null.
        var candidates = isRussian ? new[] { russianName, englishName } : new[] { englishName, russianName };
        return existing.FirstOrDefault(n => candidates.Any(c => string.Equals(c, n, StringComparison.OrdinalIgnoreCase)));
    }
}
