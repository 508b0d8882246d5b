/*
 * Handles a user's private messages to the single Telegram bot. Plain text becomes a prompt for
 * the user's active agent chat, and incoming media are downloaded to disk and held as file paths
 * for that user's next prompt. /skill and /model set or list the skill and the model. The user
 * session stored in the database supplies the active chat, and HandleUserPromptAsync drains the
 * pending file list that HandleFileMessageAsync fills.
 */
using Agent.Models;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;

namespace Agent.Services.Telegram;

/// <summary>
/// Private-chat handlers that HandleMessageAsync routes to: prompts, files, /skill and /model.
/// </summary>
public partial class TelegramService
{
    /// <summary>
    /// Sends the text to the user's active chat through the shared queue. The Telegram chat is
    /// mapped to that chat first, because /resume only changes the session and replies are routed
    /// by mapping. Files received since the last prompt are listed after the text.
    /// </summary>
    private async Task HandleUserPromptAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, string text, CancellationToken cancellationToken)
    {
        // Without a session or an active chat nothing is sent, and any pending files stay queued
        // for a later prompt.
        var session = await _database!.GetUserSessionAsync(telegramUserId);
        if (session == null || session.ActiveChatId <= 0)
        {
            await bot.SendMessage(telegramChatId, "No active chat. Use /new to start one.".Translate(), cancellationToken: cancellationToken);
            return;
        }

        var mapping = await _database.GetMappingByCyririoChatIdAsync(session.ActiveChatId);
        // Saved when no mapping exists or it points at another Telegram chat, so the reply goes to
        // the chat the user is writing from now.
        if (mapping == null || mapping.TelegramChatId != telegramChatId)
        {
            await _database.SaveMappingAsync(new TelegramChatMapping
            {
                TelegramChatId = telegramChatId,
                CyririoChatId = session.ActiveChatId
            });
        }

        var prompt = text;
        // TryRemove hands the list over once, so each file is attached to one prompt only.
        // Example: the text "summarize" with two files gives "summarize", a blank line, the
        // translated "Attached files:" and one path per line.
        if (_pendingFilePaths.TryRemove(telegramUserId, out var files) && files.Count > 0)
        {
            prompt = text + "\n\n" + "Attached files:".Translate() + "\n" + string.Join("\n", files);
        }

        // The queue service is resolved from a fresh scope that ends with this method.
        using var scope = _serviceScopeFactory.CreateScope();
        var messageQueueService = scope.ServiceProvider.GetRequiredService<MessageQueueProcessingService>();
        await messageQueueService.EnqueueMessageAsync(session.ActiveChatId, prompt);
    }

    /// <summary>
    /// Downloads a document, photo, video or audio (Bot API getFile, at most 20 MB) next to
    /// telegram.db and keeps its path for the user's next prompt. A caption is sent as that
    /// prompt at once.
    /// </summary>
    private async Task HandleFileMessageAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, Message message, CancellationToken cancellationToken)
    {
        string fileId;
        string fileName;
        long? fileSize;
        // Only the first matching kind is used, checked in this order; other messages return
        // without a reply.
        if (message.Document != null)
        {
            fileId = message.Document.FileId;
            // Without a file name from the sender, one is built from "document" plus whatever
            // GetExtensionFromMime returns for the MIME type.
            fileName = message.Document.FileName ?? "document" + GetExtensionFromMime(message.Document.MimeType ?? "");
            fileSize = message.Document.FileSize;
        }
        else if (message.Photo is { Length: > 0 })
        {
            // Telegram lists the sizes of a photo from smallest to largest.
            var photo = message.Photo[^1];
            fileId = photo.FileId;
            // Photos carry no file name, so the message id names them.
            fileName = $"photo_{message.Id}.jpg";
            fileSize = photo.FileSize;
        }
        else if (message.Video != null)
        {
            fileId = message.Video.FileId;
            fileName = message.Video.FileName ?? "video" + GetExtensionFromMime(message.Video.MimeType ?? "");
            fileSize = message.Video.FileSize;
        }
        else if (message.Audio != null)
        {
            fileId = message.Audio.FileId;
            fileName = message.Audio.FileName ?? "audio" + GetExtensionFromMime(message.Audio.MimeType ?? "");
            fileSize = message.Audio.FileSize;
        }
        else
        {
            return;
        }

        // An unknown (null) size compares false, and the download is attempted.
        if (fileSize > MaxTelegramFileSize)
        {
            await bot.SendMessage(telegramChatId, "File is too large (max 20 MB).".Translate(), cancellationToken: cancellationToken);
            return;
        }

        string filePath;
        try
        {
            // Files go to telegram-files/<user id> beside telegram.db, one folder per user.
            var dir = Path.Combine(Path.GetDirectoryName(_telegramDbPath)!, "telegram-files", telegramUserId.ToString());
            Directory.CreateDirectory(dir);
            // Path.GetFileName strips any directory part of the sender's name, and the message id
            // prefix keeps two files with the same name apart. Example: message 42 with
            // "docs/report.pdf" becomes "42_report.pdf".
            filePath = Path.Combine(dir, $"{message.Id}_{Path.GetFileName(fileName)}");

            var file = await bot.GetFile(fileId, cancellationToken);
            // The stream is closed before the path is queued, so the file is complete when a
            // prompt names it.
            await using (var stream = System.IO.File.Create(filePath))
            {
                await bot.DownloadFile(file, stream, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download Telegram file {FileName}", fileName);
            await bot.SendMessage(telegramChatId, "Failed to download the file.".Translate(), cancellationToken: cancellationToken);
            return;
        }

        // Appends to the user's pending list, creating the list with the first file.
        _pendingFilePaths.AddOrUpdate(telegramUserId, _ => new List<string> { filePath }, (_, list) => { list.Add(filePath); return list; });

        if (!string.IsNullOrWhiteSpace(message.Caption))
        {
            // The caption is sent at once, and that prompt takes the pending list, this file
            // included.
            await HandleUserPromptAsync(bot, telegramChatId, telegramUserId, message.Caption.Trim(), cancellationToken);
            return;
        }

        await bot.SendMessage(telegramChatId, $"📎 {"File received; it is attached to your next message:".Translate()} {Path.GetFileName(filePath)}", cancellationToken: cancellationToken);
    }

    /// <summary>
    /// /skill with a name sets the user's skill (and the active chat's); without one it shows the
    /// activated skills as buttons answered by HandleSkillCallbackAsync.
    /// </summary>
    private async Task HandleSkillCommandAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, string args, CancellationToken cancellationToken)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var skillsSettings = scope.ServiceProvider.GetRequiredService<SkillsSettingsService>();

        SkillsYml settings;
        // Any failure reading the skill settings is treated as no skills.
        try { settings = (await skillsSettings.GetSkillsSettingsAsync()).Settings; }
        catch { settings = new SkillsYml(); }

        settings.Skills ??= new SkillsSettings();
        settings.Skills.Settings ??= new Dictionary<string, SkillConfig>();
        // Sorted so that the list and the buttons come out in the same order each time.
        var activatedSkills = settings.Skills.Settings.Keys.OrderBy(k => k).ToList();

        if (activatedSkills.Count == 0)
        {
            await bot.SendMessage(telegramChatId, "No activated skills found.".Translate(), cancellationToken: cancellationToken);
            return;
        }

        var session = await _database!.GetUserSessionAsync(telegramUserId);

        if (!string.IsNullOrEmpty(args))
        {
            // Names match case-insensitively after trimming the argument, and the stored spelling
            // is the one used.
            var match = activatedSkills.FirstOrDefault(s => s.ToLower() == args.ToLower().Trim());
            if (match == null)
            {
                await bot.SendMessage(telegramChatId, $"{"Skill".Translate()} '{args}' not found.".Translate(), cancellationToken: cancellationToken);
                return;
            }

            // A user without a session gets one created, so the selection can be saved even before
            // any chat exists.
            session ??= new TelegramUserSession { TelegramUserId = telegramUserId };
            session.SelectedSkill = match;
            await _database.SaveUserSessionAsync(session);
            // The open chat is updated too; without an active chat only the session keeps the
            // skill.
            if (session.ActiveChatId > 0)
            {
                scope.ServiceProvider.GetRequiredService<ChatService>().UpdateChatSkill(session.ActiveChatId, match);
            }

            await bot.SendMessage(telegramChatId, $"✅ {"Active skill set to".Translate()}: {match}", cancellationToken: cancellationToken);
            return;
        }

        // The current selection gets a ✅ mark; a missing session or skill compares as empty.
        var current = session?.SelectedSkill?.ToLower() ?? "";
        var keyboard = new InlineKeyboardMarkup(activatedSkills.Select(s => new List<InlineKeyboardButton>
        {
            InlineKeyboardButton.WithCallbackData((s.ToLower() == current ? "✅ " : "") + s, $"skill:{s}")
        }));
        await bot.SendMessage(telegramChatId, $"🧩 {"Select a skill".Translate()}:", replyMarkup: keyboard, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// /model with a name sets the active chat's model; without one it shows the configured
    /// models as buttons answered by HandleModelCallbackAsync.
    /// </summary>
    private async Task HandleModelCommandAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, string args, CancellationToken cancellationToken)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var modelService = scope.ServiceProvider.GetRequiredService<ModelService>();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();

        List<string> modelNames;
        // A failure listing models counts as no models configured.
        try { modelNames = modelService.GetAllModels().Select(m => m.Name).OrderBy(n => n).ToList(); }
        catch { modelNames = new List<string>(); }

        if (modelNames.Count == 0)
        {
            await bot.SendMessage(telegramChatId, "No models configured.".Translate(), cancellationToken: cancellationToken);
            return;
        }

        var session = await _database!.GetUserSessionAsync(telegramUserId);
        // The model is stored on the chat, not in the session, so an active chat is required even
        // for listing.
        if (session == null || session.ActiveChatId <= 0)
        {
            await bot.SendMessage(telegramChatId, "No active chat. Use /new to start one.".Translate(), cancellationToken: cancellationToken);
            return;
        }

        if (!string.IsNullOrEmpty(args))
        {
            var match = modelNames.FirstOrDefault(m => m.ToLower() == args.ToLower().Trim());
            if (match == null)
            {
                await bot.SendMessage(telegramChatId, $"{"Model".Translate()} '{args}' not found.".Translate(), cancellationToken: cancellationToken);
                return;
            }

            // Unlike /skill, nothing is saved in the user session.
            chatService.UpdateChatModel(session.ActiveChatId, match);
            await bot.SendMessage(telegramChatId, $"✅ {"Active model set to".Translate()}: {match}", cancellationToken: cancellationToken);
            return;
        }

        // The chat's current model, lowercased, decides which button gets the ✅; a chat without a
        // model compares as empty.
        var currentModel = chatService.GetChatById(session.ActiveChatId)?.Model?.ToLower() ?? "";
        var keyboard = new InlineKeyboardMarkup(modelNames.Select(m => new List<InlineKeyboardButton>
        {
            InlineKeyboardButton.WithCallbackData((m.ToLower() == currentModel ? "✅ " : "") + m, $"model:{m}")
        }));
        await bot.SendMessage(telegramChatId, $"🤖 {"Select a model".Translate()}:", replyMarkup: keyboard, cancellationToken: cancellationToken);
    }
}
