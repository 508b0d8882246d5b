/*
 * Handles Telegram bot commands in two families: group commands and private-chat commands. Group
 * handlers all act on one TelegramChatMapping per Telegram chat id. GetOrCreateGroupMappingAsync
 * creates that mapping on first use, and the handlers answer through SendGroupReplyAsync, which
 * follows the tag config's reply mode and logs send failures instead of throwing.
 * TryExtractTrigger decides whether a group message addresses the bot and strips the mention or
 * nickname, leaving the text the group handlers receive. Private-chat handlers instead keep a
 * per-user TelegramUserSession whose ActiveChatId points at the internal chat, and they reply with
 * bot.SendMessage directly.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;
using Agent.Helpers;
using Agent.Hubs;
using Agent.Models;
using Agent.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Requests;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace Agent.Services.Telegram
{
    public partial class TelegramService : IHostedService, IDisposable
    {
        /// <summary>
        /// /skill with no arg, or /skill with a name. Operates on the group's shared mapping.
        /// </summary>
        private async Task HandleGroupSkillCommandAsync(ITelegramBotClient bot, Message message, string args, CancellationToken cancellationToken)
        {
            // The scope is disposed when the method returns, so services resolved from it must not
            // be kept beyond this call.
            using var scope = _serviceScopeFactory.CreateScope();
            var skillsSettings = scope.ServiceProvider.GetRequiredService<SkillsSettingsService>();

            SkillsYml settings;
            // If loading the skills settings throws, an empty SkillsYml is used instead, which
            // ends in the "No activated skills" reply rather than an exception.
            try { settings = (await skillsSettings.GetSkillsSettingsAsync()).Settings; }
            catch { settings = new SkillsYml(); }

            // Activated = present in settings map.
            settings.Skills ??= new SkillsSettings();
            // These null-coalescing assignments guarantee a non-null map for the Select below;
            // only the keys are used, sorted with the default string comparer so the list order is
            // stable.
            settings.Skills.Settings ??= new Dictionary<string, SkillConfig>();
            var activatedSkills = settings.Skills.Settings
                .Select(kv => kv.Key)
                .OrderBy(k => k)
                .ToList();

            if (activatedSkills.Count == 0)
            {
                await SendGroupReplyAsync(message, "No activated skills found.".Translate(), cancellationToken);
                return;
            }

            if (!string.IsNullOrEmpty(args))
            {
                // Matching ignores case, so an argument of " Coder" selects the key "coder" or
                // "CODER", and the reply shows the stored key's casing; the not-found message
                // echoes the raw argument.
                var skillName = args.ToLower().Trim();
                var match = activatedSkills.FirstOrDefault(s => s.ToLower() == skillName);
                if (match == null)
                {
                    await SendGroupReplyAsync(message, $"{"Skill".Translate()} '{args}' not found.".Translate(), cancellationToken);
                    return;
                }

                // /skill creates the group mapping when none exists, so a first /skill in a new
                // group also creates its shared chat; the mapping's current SelectedModel is
                // passed back unchanged.
                var mapping = await GetOrCreateGroupMappingAsync(message);
                await _database!.UpdateMappingSettingsAsync(mapping.Id, match, mapping.SelectedModel);

                var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
                // The live chat is updated as well as the stored mapping, so later prompts and the
                // chat record carry the same skill.
                chatService.UpdateChatSkill(mapping.CyririoChatId, match);

                await SendGroupReplyAsync(message, $"✅ {"Active skill set to".Translate()}: {match}", cancellationToken);
                return;
            }

            // The list reads the skill from the mapping, not the chat; with no mapping the value
            // is "", so no entry gets the tick.
            var current = (await _database!.GetMappingByTelegramChatIdAsync(message.Chat.Id))?.SelectedSkill?.ToLower() ?? "";
            var lines = activatedSkills.Select(s => (s.ToLower() == current ? "✅ " : "• ") + s);
            await SendGroupReplyAsync(message, $"🧩 {"Select a skill".Translate()}:\n" + string.Join("\n", lines), cancellationToken);
        }

        /// <summary>
        /// /model with no arg, or /model with a name. Operates on the group's shared mapping + chat.
        /// </summary>
        private async Task HandleGroupModelCommandAsync(ITelegramBotClient bot, Message message, string args, CancellationToken cancellationToken)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var modelService = scope.ServiceProvider.GetRequiredService<ModelService>();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();

            List<string> modelNames;
            // As with skills, a failure to read models is treated as an empty list and answered
            // with "No models configured.".
            try { modelNames = modelService.GetAllModels().Select(m => m.Name).OrderBy(n => n).ToList(); }
            catch { modelNames = new List<string>(); }

            if (modelNames.Count == 0)
            {
                await SendGroupReplyAsync(message, "No models configured.".Translate(), cancellationToken);
                return;
            }

            // Unlike /skill, /model needs an existing mapping and never creates one.
            var mapping = await _database!.GetMappingByTelegramChatIdAsync(message.Chat.Id);
            if (mapping == null)
            {
                await SendGroupReplyAsync(message, "No active chat in this group.".Translate(), cancellationToken);
                return;
            }

            if (!string.IsNullOrEmpty(args))
            {
                var modelName = args.ToLower().Trim();
                var match = modelNames.FirstOrDefault(m => m.ToLower() == modelName);
                if (match == null)
                {
                    await SendGroupReplyAsync(message, $"{"Model".Translate()} '{args}' not found.".Translate(), cancellationToken);
                    return;
                }

                // The chat's model is changed first, then the mapping is saved with its
                // SelectedSkill unchanged and the new model.
                chatService.UpdateChatModel(mapping.CyririoChatId, match);
                await _database.UpdateMappingSettingsAsync(mapping.Id, mapping.SelectedSkill, match);
                await SendGroupReplyAsync(message, $"✅ {"Active model set to".Translate()}: {match}", cancellationToken);
                return;
            }

            // The listing takes the current model from the chat itself; a missing chat or null
            // model leaves every line marked with a bullet.
            var chat = chatService.GetChatById(mapping.CyririoChatId);
            var currentModel = chat?.Model?.ToLower() ?? "";
            var lines = modelNames.Select(m => (m.ToLower() == currentModel ? "✅ " : "• ") + m);
            await SendGroupReplyAsync(message, $"🤖 {"Select a model".Translate()}:\n" + string.Join("\n", lines), cancellationToken);
        }

        /// <summary>
        /// /help in a group — lists the group commands and the trigger forms.
        /// </summary>
        private async Task HandleGroupHelpCommandAsync(ITelegramBotClient bot, Message message, CancellationToken cancellationToken)
        {
            var tag = _config?.Tag ?? new TelegramTagConfig();
            var triggers = new List<string>();
            // The @username form is listed only when username matching is on and the username is
            // known; nicknames are added as configured, and with no triggers at all a generic hint
            // is shown.
            if (tag.MatchBotUsername && !string.IsNullOrEmpty(_botUsername))
                triggers.Add("@" + _botUsername);
            foreach (var n in tag.Nicknames ?? new List<string>())
                triggers.Add(n);
            var triggerHint = triggers.Count > 0 ? string.Join(" / ", triggers) : "@username or nickname";

            // This is not an interpolated string: {productName} and {triggerHint} are literal
            // placeholders filled from the dictionary passed to Translate below.
            var help = "🤖 {productName} Tag\n\nMention me ({triggerHint}) followed by a command or a prompt:\n\n" +
                       "new [title] — start a fresh shared chat\n" +
                       "stop — stop the current run\n" +
                       "resume [id] — list or resume a chat\n" +
                       "skill [name] — set the group skill\n" +
                       "model [name] — set the model\n" +
                       "help — show this help\n\n" +
                       "Anything else is sent as a prompt to the group's shared chat. Replies are posted as a reply to your message. " +
                       "One prompt runs at a time per group.";
            await SendGroupReplyAsync(message, help.Translate(null, new Dictionary<string, string>
            {
                ["productName"] = BrandService.Current.CurrentBrand.ProductName,
                ["triggerHint"] = triggerHint
            }), cancellationToken);
        }

        /// <summary>
        /// Send a free-form prompt to the group's shared mapping.
        /// </summary>
        private async Task HandleGroupPromptAsync(ITelegramBotClient bot, Message message, string rest, CancellationToken cancellationToken)
        {
            var tag = _config?.Tag ?? new TelegramTagConfig();
            // A free-form prompt also creates the group mapping on first use, so a group can start
            // chatting without any command.
            var mapping = await GetOrCreateGroupMappingAsync(message);

            if (tag.RespondInReply)
            {
                // The triggering message id is saved on the mapping before the prompt is queued.
                await _database!.UpdateMappingReplyAnchorAsync(mapping.Id, message.Id);
            }

            // Optionally ask the agent to record the conversation
            var prompt = rest;
            // Example: rest "summarise today" with suffix "Save notes to {path}" becomes
            // "summarise today", a blank line, then "Save notes to " followed by the chat's
            // relative transcript folder.
            if (tag.RecordTranscripts && !string.IsNullOrWhiteSpace(tag.TranscriptContextSuffix))
            {
                var relativePath = TelegramTranscriptService.GetRelativeTranscriptFolder(message.Chat.Id);
                var suffix = tag.TranscriptContextSuffix.Replace("{path}", relativePath);
                prompt = rest + "\n\n" + suffix;
            }

            // Route through the shared message queue.
            using var scope = _serviceScopeFactory.CreateScope();
            var messageQueueService = scope.ServiceProvider.GetRequiredService<MessageQueueProcessingService>();
            // The prompt is queued for the mapping's chat with the mapping's selected model, which
            // may be null for a mapping that never had one set.
            await messageQueueService.EnqueueMessageAsync(mapping.CyririoChatId, prompt, mapping.SelectedModel);
        }

        private async Task<TelegramChatMapping> GetOrCreateGroupMappingAsync(Message message)
        {
            // An existing mapping for this Telegram chat id is returned as is; the code below runs
            // only for the first message from a group.
            var existing = await _database!.GetMappingByTelegramChatIdAsync(message.Chat.Id);
            if (existing != null) return existing;

            using var scope = _serviceScopeFactory.CreateScope();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();

            var settingsService = scope.ServiceProvider.GetRequiredService<SettingsService>();
            // A new group chat takes its model and skill from the global settings; a missing
            // setting gives null, and the skill goes through ChatSkills.Resolve.
            var selectedModel = (await settingsService.GetSettingAsync("selectedModel"))?.ToString();
            var selectedSkill = (await settingsService.GetSettingAsync("selectedSkill"))?.ToString();

            var chat = new Data.Chat
            {
                Title = DeriveTitle(message.Chat),
                Model = selectedModel,
                Skill = ChatSkills.Resolve(selectedSkill)
            };
            var chatId = chatService.CreateChat(chat);

            // The mapping is saved with only the two chat ids, so its selected skill and model
            // start at the type's defaults.
            await _database.SaveMappingAsync(new TelegramChatMapping
            {
                TelegramChatId = message.Chat.Id,
                CyririoChatId = chatId
            });

            // The mapping is read back so the caller gets the stored record, including the Id that
            // later updates use; the null-forgiving operator relies on the save having stored it.
            return (await _database.GetMappingByTelegramChatIdAsync(message.Chat.Id))!;
        }

        private static string DeriveTitle(Chat chat)
        {
            var title = chat.Title?.Trim();
            // A group with a blank or whitespace title and id -100123 gets the title "Telegram
            // Group -100123".
            if (string.IsNullOrEmpty(title)) return $"Telegram Group {chat.Id}";
            return title;
        }

        /// <summary>
        /// Reply to a group message using the configured reply mode.
        /// </summary>
        private async Task SendGroupReplyAsync(Message triggerMessage, string text, CancellationToken cancellationToken)
        {
            // With no bot client the reply is silently skipped.
            if (_botClient == null) return;

            // With RespondInReply on, the answer is threaded to the trigger message; otherwise it
            // is a plain message in the same chat.
            ReplyParameters? replyParams = _config?.Tag?.RespondInReply == true
                ? new ReplyParameters { MessageId = triggerMessage.Id }
                : null;

            try
            {
                // Passing the trigger's MessageThreadId keeps the reply in the same forum topic.
                await _botClient.SendMessage(
                    chatId: triggerMessage.Chat.Id,
                    text: text,
                    replyParameters: replyParams,
                    messageThreadId: triggerMessage.MessageThreadId,
                    cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                // Send errors are logged and swallowed, so a failed reply never aborts the command
                // handler that called this.
                _logger.LogWarning(ex, "Failed to send Telegram group reply");
            }
        }

        /// <summary>
        /// Detects the Cyririo trigger in a group message and returns the remainder (the "rest"
        /// with the trigger word/mention removed). Returns false if the message is not addressed
        /// to the bot.
        /// </summary>
        internal static bool TryExtractTrigger(Message message, TelegramTagConfig tag, string? botUsername, long? botUserId, out string rest)
        {
            rest = string.Empty;
            // A null or disabled tag config means no message is ever treated as addressed to the
            // bot, and rest stays empty.
            if (tag == null || !tag.Enabled) return false;

            string? text = message.Text;
            var entities = message.Entities;
            // Media messages carry their text in the caption; the caption entities are taken with
            // it because entity offsets index into that same string.
            if (string.IsNullOrWhiteSpace(text)) { text = message.Caption; entities = message.CaptionEntities; }
            if (string.IsNullOrWhiteSpace(text)) return false;

            var botUsernameLower = string.IsNullOrEmpty(botUsername) ? null : botUsername.ToLowerInvariant();
            // Blank nicknames are dropped, and the set's comparer follows CaseSensitive, so
            // lookups below match ordinally or ignoring case.
            var nicknames = (tag.Nicknames ?? new List<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToHashSet(tag.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

            // Native mention / text_mention entities when the bot is mentioned via @username
            if (entities != null)
            {
                // The entity pass runs first, and the first matching mention anywhere in the
                // message wins. Only that span is removed: "hi @MyBot stop" with username "mybot"
                // gives rest "hi  stop", keeping both spaces.
                foreach (var entity in entities)
                {
                    if (entity.Type == MessageEntityType.Mention)
                    {
                        // Telegram entity offsets and lengths count UTF-16 code units, which
                        // matches .NET string indexing, so Substring cuts out exactly the mention.
                        var mention = text.Substring(entity.Offset, entity.Length);
                        var mentionNoAt = mention.TrimStart('@');
                        if (botUsernameLower != null && mentionNoAt.ToLowerInvariant() == botUsernameLower)
                        {
                            rest = RemoveSpanAndTrim(text, entity.Offset, entity.Length);
                            return true;
                        }
                    }
                    else if (entity.Type == MessageEntityType.TextMention && botUserId.HasValue)
                    {
                        // A text mention links a user without an @username, so it is matched by
                        // the bot's user id, and only when that id is known.
                        if (entity.User?.Id == botUserId.Value)
                        {
                            rest = RemoveSpanAndTrim(text, entity.Offset, entity.Length);
                            return true;
                        }
                    }
                }
            }

            // Inline nickname form: check whether the first token of the message (after lowercasing
            // and stripping trailing punctuation) matches the bot @username or any configured nickname.
            var firstToken = text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            // Empty text cannot reach here, but a token list with no entries still yields false.
            if (string.IsNullOrEmpty(firstToken)) return false;

            // Example: "@Bot, stop" gives first token "@Bot,", and stripping the leading @ and
            // trailing punctuation leaves "Bot".
            var stripped = firstToken.TrimStart('@').TrimEnd(',', '.', ';', ':', '!', '?', '"', '\'');
            var strippedLower = stripped.ToLowerInvariant();
            // With CaseSensitive on, nicknames compare against the unlowered token, while the
            // username check below always compares in lowercase.
            var comparisonKey = tag.CaseSensitive ? stripped : strippedLower;

            var matchesNickname = nicknames.Contains(comparisonKey);
            var matchesUsername = tag.MatchBotUsername && botUsernameLower != null && strippedLower == botUsernameLower;

            if (!matchesNickname && !matchesUsername) return false;

            // Only the first token is removed, so "Bot, new Weekly" leaves "new Weekly" for the
            // command parser.
            rest = RemoveFirstTokenAndTrim(text, firstToken);
            return true;
        }

        private static string RemoveFirstTokenAndTrim(string text, string firstToken)
        {
            // Find the first token's span to remove it exactly (preserving internal whitespace).
            var idx = text.IndexOf(firstToken, StringComparison.Ordinal);
            // Leading text before the first token can only be whitespace, so the first ordinal
            // occurrence is the token itself; everything after it is kept with internal spacing,
            // e.g. "  bot  do  x" gives "do  x".
            if (idx < 0) return text.Trim();
            return text.Substring(idx + firstToken.Length).Trim();
        }

        private static string RemoveSpanAndTrim(string text, int offset, int length)
        {
            // A span outside the text returns the whole text trimmed instead of throwing.
            if (offset < 0 || offset + length > text.Length) return text.Trim();
            // The text before and after the span are joined, e.g. text "a @b c" with offset 2 and
            // length 2 gives "a  c".
            var sb = new System.Text.StringBuilder(text.Length - length);
            if (offset > 0) sb.Append(text, 0, offset);
            if (offset + length < text.Length) sb.Append(text, offset + length, text.Length - offset - length);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Each /new makes a fresh chat. The model comes from the global setting, and the skill
        /// comes from the user's session when set, otherwise from the global setting.
        /// </summary>
        private async Task HandleNewCommandAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, string args, CancellationToken cancellationToken)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
            var settingsService = scope.ServiceProvider.GetRequiredService<SettingsService>();

            // Resolve the model from settings; the skill from the user's current selection,
            // else the UI default.
            var selectedModel = (await settingsService.GetSettingAsync("selectedModel"))?.ToString();
            var userSession = await _database!.GetUserSessionAsync(telegramUserId);
            var selectedSkill = userSession?.SelectedSkill;
            if (string.IsNullOrWhiteSpace(selectedSkill))
                selectedSkill = (await settingsService.GetSettingAsync("selectedSkill"))?.ToString();
            var chat = new Data.Chat
            {
                Title = string.IsNullOrEmpty(args) ? null : args,
                Model = selectedModel,
                Skill = ChatSkills.Resolve(selectedSkill)
            };
            // The new chat's title is the argument text, or null when /new has no argument.
            var chatId = chatService.CreateChat(chat);

            // Store mapping
            var mapping = new TelegramChatMapping
            {
                TelegramChatId = telegramChatId,
                CyririoChatId = chatId
            };
            // The Telegram chat is mapped to the new internal chat id, with no selected skill or
            // model set on the mapping.
            await _database.SaveMappingAsync(mapping);

            // Update user session
            var session = new TelegramUserSession
            {
                TelegramUserId = telegramUserId,
                ActiveChatId = chatId
            };
            // The session object is built with only the user id and the new chat id, making the
            // new chat the user's active one.
            await _database.SaveUserSessionAsync(session);

            // Clear pending files for this user
            _pendingFilePaths.TryRemove(telegramUserId, out _);

            // The reply is a link made from the web URL and the new chat id.
            var url = GetWebUrl();
            var response = $"🔗 {url}/{chatId}";
            await bot.SendMessage(telegramChatId, response, cancellationToken: cancellationToken);
        }

        private async Task HandleStopCommandAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, CancellationToken cancellationToken)
        {
            // Stopping needs an active session; without one the user is pointed to /new.
            var session = await _database!.GetUserSessionAsync(telegramUserId);
            if (session == null)
            {
                await bot.SendMessage(telegramChatId, "No active chat. Use /new to start one.".Translate(), cancellationToken: cancellationToken);
                return;
            }

            // The run of the session's active chat is stopped, and the user's pending files are
            // cleared below.
            await StopChatAsync(session.ActiveChatId);

            // Clear pending files for this user
            _pendingFilePaths.TryRemove(telegramUserId, out _);

            // The reply names the stopped chat by its id.
            await bot.SendMessage(telegramChatId, $"⏹ {"Stopped chat:".Translate()} #{session.ActiveChatId}", cancellationToken: cancellationToken);
        }

        private async Task HandleResumeCommandAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, string args, CancellationToken cancellationToken)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();

            // Only a numeric argument resumes a chat; "/resume abc" or a bare /resume falls
            // through to the list.
            if (!string.IsNullOrEmpty(args) && int.TryParse(args, out int targetChatId))
            {
                var chat = chatService.GetChatById(targetChatId);
                if (chat == null)
                {
                    // "{id}" is a literal placeholder filled by the dictionary passed to
                    // Translate, not by string interpolation.
                    await bot.SendMessage(telegramChatId, $"{"Chat #{id} not found.".Translate(null, new Dictionary<string, string> { ["id"] = targetChatId.ToString() })}", cancellationToken: cancellationToken);
                    return;
                }

                // Resuming points the user's session at the target chat; the Telegram chat mapping
                // is left as it is.
                var session = new TelegramUserSession
                {
                    TelegramUserId = telegramUserId,
                    ActiveChatId = targetChatId
                };
                await _database!.SaveUserSessionAsync(session);

                var url = GetWebUrl();
                await bot.SendMessage(telegramChatId, $"🔄 {"Resumed chat:".Translate()} {chat.Title}\n🔗 {url}/{targetChatId}", cancellationToken: cancellationToken);
                return;
            }

            // The list is limited to the 20 most recently updated chats, newest first.
            var chats = chatService.GetChatList(false)
                .OrderByDescending(c => c.UpdatedAt)
                .Take(20)
                .ToList();

            if (chats.Count == 0)
            {
                await bot.SendMessage(telegramChatId, "No chats found.".Translate(), cancellationToken: cancellationToken);
                return;
            }

            // Each line is a ready-to-send "/resume id" command followed by the chat title.
            var lines = chats.Select(c => $"/resume {c.Id} — {c.Title}");
            var response = $"📋 {"Recent chats:".Translate()}\n\n" + string.Join("\n", lines);

            // The list goes through SendLongMessageAsync rather than a single SendMessage, since
            // twenty titled lines can be long.
            await SendLongMessageAsync(bot, telegramChatId, response, cancellationToken);
        }

        private async Task HandleHelpCommandAsync(ITelegramBotClient bot, long telegramChatId, CancellationToken cancellationToken)
        {
            // {productName} is a literal placeholder filled from the dictionary passed to
            // Translate below.
            var help = "🤖 {productName} Telegram Bot\n\n" +
                       "/new [title] — Start a new chat\n" +
                       "/stop — Stop current chat\n" +
                       "/resume — List or resume a chat\n" +
                       "/resume <id> — Resume a specific chat\n" +
                       "/skill — List or select active skill\n" +
                       "/skill <name> — Set active skill\n" +
                       "/model — List or select model\n" +
                       "/model <name> — Set active model\n" +
                       "/help — Show this help\n\n" +
                       "Any other message will be sent as a prompt to your active chat.";
            await bot.SendMessage(telegramChatId, help.Translate(null, new Dictionary<string, string> { ["productName"] = BrandService.Current.CurrentBrand.ProductName }), cancellationToken: cancellationToken);
        }
    }
}
