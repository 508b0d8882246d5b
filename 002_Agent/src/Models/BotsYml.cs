using YamlDotNet.Serialization;

namespace Agent.Models;

/// <summary>
/// Bots are keyed by name in BotsYml; unset YAML keys keep these defaults.
/// </summary>
public class BotConfig
{
    [YamlMember(Alias = "enabled")]
    public bool Enabled { get; set; } = true;

    [YamlMember(Alias = "title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// A secret; keep it out of logs.
    /// </summary>
    [YamlMember(Alias = "botToken")]
    public string BotToken { get; set; } = string.Empty;

    [YamlMember(Alias = "model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// Skill for this bot's messages. Empty = no skill (channel default).
    /// Set to e.g. "voice" for a voice chat bot.
    /// </summary>
    [YamlMember(Alias = "skill")]
    public string Skill { get; set; } = string.Empty;

    [YamlMember(Alias = "systemPrompt")]
    public string SystemPrompt { get; set; } = string.Empty;

    /// <summary>
    /// Per-chat system prompt for chats of this bot, separate from
    /// <see cref="SystemPrompt"/>.
    /// </summary>
    [YamlMember(Alias = "botSystemPrompt")]
    public string BotSystemPrompt { get; set; } = string.Empty;

    /// <summary>
    /// An empty list is a valid value; this class does not say what it means for access.
    /// </summary>
    [YamlMember(Alias = "allowedUserIds")]
    public List<string> AllowedUserIds { get; set; } = new();

    /// <summary>
    /// When true, tool calls are shown in the transcript.
    /// </summary>
    [YamlMember(Alias = "showToolCalls")]
    public bool ShowToolCalls { get; set; }

    /// <summary>
    /// When true, reasoning from the agent is forwarded to the chat as
    /// thinking messages before the visible reply. Default off.
    /// </summary>
    [YamlMember(Alias = "showThinking")]
    public bool ShowThinking { get; set; }

    /// <summary>
    /// Optional override for the bot's reachable URL.
    /// </summary>
    [YamlMember(Alias = "webUrl")]
    public string WebUrl { get; set; } = string.Empty;

    /// <summary>
    /// Chat id bound to this bot.
    /// </summary>
    [YamlMember(Alias = "chatId")]
    public long ChatId { get; set; }

    /// <summary>
    /// Copies the list, so changing one bot's user ids leaves the clone unchanged; every other
    /// field is a value or a string.
    /// </summary>
    public BotConfig Clone()
    {
        return new BotConfig
        {
            Enabled = Enabled,
            Title = Title,
            BotToken = BotToken,
            Model = Model,
            Skill = Skill,
            SystemPrompt = SystemPrompt,
            BotSystemPrompt = BotSystemPrompt,
            AllowedUserIds = new List<string>(AllowedUserIds),
            ShowToolCalls = ShowToolCalls,
            ShowThinking = ShowThinking,
            WebUrl = WebUrl,
            ChatId = ChatId
        };
    }
}

public class BotsYml
{
    [YamlMember(Alias = "bots")]
    public Dictionary<string, BotConfig> Bots { get; set; } = new();
}
