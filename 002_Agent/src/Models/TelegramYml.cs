using YamlDotNet.Serialization;

namespace Agent.Models;

/// <summary>
/// Root of telegram.yml; the single bot's settings sit under the "telegram" key.
/// </summary>
public class TelegramYml
{
    public TelegramBotConfig Telegram { get; set; } = new();
}

/// <summary>
/// The single Telegram bot. BotToken may be written as "$NAME" to read the environment variable
/// NAME; AllowedUserIds holds numeric Telegram user ids as strings.
/// </summary>
public class TelegramBotConfig
{
    public bool Enabled { get; set; }
    public string? BotToken { get; set; } = string.Empty;
    public string? WebUrl { get; set; } = string.Empty;
    public List<string> AllowedUserIds { get; set; } = new();
    public bool ShowToolCalls { get; set; }
    public bool ShowThinking { get; set; }
    public TelegramTagConfig Tag { get; set; } = new();
}

/// <summary>
/// Group "tag" mode: the bot answers in groups when mentioned or called by a nickname.
/// </summary>
public class TelegramTagConfig
{
    public bool Enabled { get; set; }
    public List<string> Nicknames { get; set; } = new();
    public bool MatchBotUsername { get; set; } = true;
    public bool CaseSensitive { get; set; }
    public bool RequireWhitelist { get; set; } = true;
    public bool RecordTranscripts { get; set; }
    public string? TranscriptContextSuffix { get; set; } = string.Empty;
    public bool RespondInReply { get; set; } = true;

    /// <summary>
    /// Ignored at runtime (the transcript folder is fixed); kept so the file round-trips.
    /// </summary>
    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitNull)]
    public string? TranscriptsDir { get; set; }

    public TelegramTagConfig Clone()
    {
        return new TelegramTagConfig
        {
            Enabled = Enabled,
            Nicknames = new List<string>(Nicknames ?? new List<string>()),
            MatchBotUsername = MatchBotUsername,
            CaseSensitive = CaseSensitive,
            RequireWhitelist = RequireWhitelist,
            RecordTranscripts = RecordTranscripts,
            TranscriptContextSuffix = TranscriptContextSuffix,
            RespondInReply = RespondInReply,
            TranscriptsDir = TranscriptsDir
        };
    }
}
