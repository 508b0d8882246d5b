/*
 * Records every Telegram message the bot sees, and every reply it sends, as markdown in one file
 * per chat per day. Callers wrap each event as a transcript item and push it into a bounded
 * channel. A single background loop drains the channel in arrival order. For each item it resolves
 * the file from the project root, the chat id and the item's date, then appends a formatted block.
 * A semaphore per file path serialises appends, and the first write to a file adds a title
 * heading. DisposeAsync completes the channel and waits for the loop to finish what is queued.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Channels;
using Telegram.Bot.Types;

namespace Agent.Services.Telegram;

/// <summary>
/// Appends every Telegram message the bot observes to a per-chat daily markdown transcript
/// under {project}/tag/{chatId}/YYYY-MM-DD.md. Writes happen asynchronously on a background
/// worker so callers never block on file I/O.
/// </summary>
public class TelegramTranscriptService : IAsyncDisposable
{
    /// <summary>
    /// Shape the worker needs from any entry: the chat id picks the folder, the title feeds the
    /// heading, the date picks both the file and the time shown, and FormatBody yields the block.
    /// </summary>
    private abstract record TranscriptItem
    {
        public abstract long ChatId { get; }
        public abstract string? ChatTitle { get; }
        public abstract DateTime Date { get; }
        public abstract string FormatBody();
    }

    private sealed record MessageItem(Message Message) : TranscriptItem
    {
        public override long ChatId => Message.Chat.Id;
        public override string? ChatTitle => Message.Chat.Title;
        public override DateTime Date => Message.Date;

        public override string FormatBody() => TelegramTranscriptService.FormatBlock(Message);
    }

    private sealed record ResponseItem(long GroupChatId, DateTime Timestamp, string Sender, string Text) : TranscriptItem
    {
        public override long ChatId => GroupChatId;
        /// <summary>
        /// With no title, a reply that opens a day's file gets a heading that shows the chat id
        /// instead.
        /// </summary>
        public override string? ChatTitle => null;
        public override DateTime Date => Timestamp;

        public override string FormatBody()
        {
            var sb = new StringBuilder();
            // The result is a heading such as "### 14:05:09 BotName", then the text, then a blank
            // separator line, matching what FormatBlock produces for incoming messages.
            sb.Append("### ").Append(Timestamp.ToString("HH:mm:ss")).Append(' ').Append(Sender).AppendLine();
            sb.AppendLine(Text);
            sb.AppendLine();
            return sb.ToString();
        }
    }

    private readonly ProjectSettingsService _projectSettingsService;
    private readonly ILogger<TelegramTranscriptService> _logger;
    private readonly Channel<TranscriptItem> _queue;
    private readonly Task _processor;
    /// <summary>
    /// One semaphore per full file path, created on first use and never removed, so the dictionary
    /// gains one entry for each chat on each day it is active.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();

    public TelegramTranscriptService(ProjectSettingsService projectSettingsService, ILogger<TelegramTranscriptService> logger)
    {
        _projectSettingsService = projectSettingsService;
        _logger = logger;
        // Capacity is 2048; under DropOldest a full channel evicts its oldest pending item to
        // admit the new one. SingleReader matches the one ProcessQueueAsync loop, and SingleWriter
        // is false because enqueues come from any thread.
        _queue = Channel.CreateBounded<TranscriptItem>(new BoundedChannelOptions(2048)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });
        // The worker starts with the instance and runs until the writer is completed and the
        // channel is empty.
        _processor = Task.Run(ProcessQueueAsync);
    }

    /// <summary>
    /// Queue any incoming message for the chat-local transcript. Non-blocking;
    /// drops if the writer queue is full (telemetry shouldn't throttle the bot).
    /// </summary>
    public bool TryEnqueue(Message message)
    {
        // A null message or chat is rejected here because MessageItem reads Message.Chat for its
        // id and title.
        if (message?.Chat == null) return false;
        return Enqueue(new MessageItem(message), message.Chat.Id);
    }

    /// <summary>
    /// Queue a bot-sent response (a message posted by this bot into the group chat) for the
    /// chat-local transcript. <paramref name="chatId"/> is the group chat the message was posted
    /// to, <paramref name="sender"/> identifies the bot (e.g. its display name) and <paramref
    /// name="text"/> is the message body. Non-blocking; drops if the writer queue is full.
    /// </summary>
    public bool TryEnqueueResponse(long chatId, string sender, string text)
    {
        // Blank or whitespace-only text is not recorded; sender is not checked.
        if (string.IsNullOrWhiteSpace(text)) return false;
        return Enqueue(new ResponseItem(chatId, DateTime.UtcNow, sender, text), chatId);
    }

    /// <summary>
    /// TryWrite never waits, so callers return immediately; a refused write is logged and reported
    /// as false.
    /// </summary>
    private bool Enqueue(TranscriptItem item, long chatId)
    {
        if (!_queue.Writer.TryWrite(item))
        {
            _logger.LogWarning("Telegram transcript queue full — dropped a message for chat {ChatId}", chatId);
            return false;
        }
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer lets ReadAllAsync end once the remaining items are written;
        // awaiting the loop keeps disposal from returning before those appends finish, and any
        // exception from it is swallowed.
        _queue.Writer.TryComplete();
        try { await _processor; } catch { }
    }

    /// <summary>
    /// Spec-form folder (relative to project root) for a given Telegram chat's transcripts.
    /// </summary>
    public static string GetRelativeTranscriptFolder(long chatId)
    {
        // Example: brand folder "demo" and chat id -1001 give "demo/tag/-1001".
        var brand = BrandService.Current.CurrentBrand.FolderName;
        return $"{brand}/tag/{chatId}";
    }

    private async Task ProcessQueueAsync()
    {
        await foreach (var item in _queue.Reader.ReadAllAsync())
        {
            try
            {
                // Each item is caught on its own, so a failed write is logged and the loop goes on
                // to the next item.
                await AppendCoreAsync(item);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to append Telegram transcript for chat {ChatId}", item.ChatId);
            }
        }
    }

    private async Task AppendCoreAsync(TranscriptItem item)
    {
        var projectRoot = _projectSettingsService.GetProjectRoot();
        // With no project root the item is dropped without a log entry.
        if (string.IsNullOrEmpty(projectRoot)) return;

        var tagRoot = BrandService.GetConfigFilePath(projectRoot, "tag");
        // The file comes from the item's own date, not the write time, so a message stamped
        // 23:59:59 goes into that day's file even when it is written after midnight.
        var date = item.Date.ToString("yyyy-MM-dd");
        var chatDir = Path.Combine(tagRoot, item.ChatId.ToString());
        var filePath = Path.Combine(chatDir, date + ".md");

        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        try
        {
            Directory.CreateDirectory(chatDir);

            var sb = new StringBuilder();
            // The existence check runs while the lock is held, so two appends to one new file
            // cannot both write the heading.
            var isNew = !File.Exists(filePath);
            if (isNew)
            {
                // First message of the day for this chat: emit a title heading.
                var title = string.IsNullOrWhiteSpace(item.ChatTitle) ? item.ChatId.ToString() : item.ChatTitle;
                sb.AppendLine($"# Transcript — {title} — {date} (UTC)");
                sb.AppendLine();
            }

            sb.Append(item.FormatBody());
            await File.AppendAllTextAsync(filePath, sb.ToString(), Encoding.UTF8);
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Builds the header line: time, sender, then a reply marker naming the replied-to sender and a
    /// forward marker when present. It adds text and caption, a media summary line, and a closing
    /// blank line.
    /// </summary>
    private static string FormatBlock(Message message)
    {
        var sb = new StringBuilder();
        var time = message.Date.ToString("HH:mm:ss");
        var sender = FormatSender(message.From);
        sb.Append("### ").Append(time).Append(' ').Append(sender);
        if (message.ReplyToMessage?.From != null)
            sb.Append("  ↩ reply to ").Append(FormatSender(message.ReplyToMessage.From));
        if (message.ForwardOrigin != null)
            sb.Append("  ↗ forwarded");
        sb.AppendLine();

        // Text and caption are each written only when non-blank, so a captioned photo gets the
        // caption and then the media line.
        if (!string.IsNullOrWhiteSpace(message.Text))
            sb.AppendLine(message.Text);
        if (!string.IsNullOrWhiteSpace(message.Caption))
            sb.AppendLine(message.Caption);

        var media = FormatMedia(message);
        if (!string.IsNullOrEmpty(media))
            sb.AppendLine(media);

        sb.AppendLine();
        return sb.ToString();
    }

    private static string FormatSender(User? user)
    {
        if (user == null) return "Unknown";
        // A null LastName concatenates as empty, so FirstName "Sam" gives "Sam". With no names the
        // username is used, then the numeric id; a username is also appended, as in "Sam (@sam1)"
        // or "sam1 (@sam1)".
        var name = (user.FirstName + " " + user.LastName).Trim();
        if (string.IsNullOrEmpty(name)) name = user.Username ?? user.Id.ToString();
        if (!string.IsNullOrEmpty(user.Username))
            return $"{name} (@{user.Username})";
        return name;
    }

    private static string FormatMedia(Message m)
    {
        var parts = new List<string>();
        if (m.Photo is { Length: > 0 }) parts.Add("📸 [photo]");
        if (m.Document != null) parts.Add($"📎 [file: {m.Document.FileName ?? "document"}]");
        if (m.Audio != null) parts.Add($"🎵 [audio: {m.Audio.FileName ?? m.Audio.Title ?? "audio"}]");
        if (m.Voice != null) parts.Add($"🎤 [voice]");
        if (m.Video != null) parts.Add($"🎬 [video]");
        if (m.VideoNote != null) parts.Add($"🎬 [video-note]");
        if (m.Sticker != null) parts.Add($"🎨 [sticker: {m.Sticker.Emoji ?? "?"}]");
        if (m.Location != null) parts.Add($"📍 [location]");
        if (m.Contact != null) parts.Add($"👤 [contact: {m.Contact.FirstName}]");
        // Parts are joined with two spaces. No media yields an empty string, which FormatBlock
        // skips.
        return string.Join("  ", parts);
    }
}
