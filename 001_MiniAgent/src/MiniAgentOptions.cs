using System.Net.Http;
using MiniAgent.Core.Compaction;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiniAgent.Providers;
using MiniAgent.Tools;
using MiniAgentJson=MiniAgent.Types.MiniAgentJson;
using ModelDefinition = MiniAgent.Types.ModelDefinition;

namespace MiniAgent;

/// <summary>
/// Configures the embeddable mini-agent: the model to use, where its session lives,
/// where the bash tool runs, authentication overrides, and the context-file and
/// skills discovery switches.
/// </summary>
public class MiniAgentOptions
{
    /// <summary>
    /// Default number of extra parallel requests the bash tool may run concurrently.
    /// </summary>
    public const int DefaultParallelBashThreads = 5;

    /// <summary>
    /// Default per-attempt tool-execution timeout: no timeout.
    /// </summary>
    public static readonly TimeSpan DefaultToolCallTimeout = Timeout.InfiniteTimeSpan;

    /// <summary>
    /// Pattern selecting the model to use. Either a bare model ID (<c>claude-sonnet-4-5</c>,
    /// optionally with a <c>:thinking</c> suffix) or a <c>provider/model</c> pair. When empty,
    /// the agent uses the most recent model of the session, falling back to the first model
    /// that has credentials.
    /// </summary>
    public string ModelPattern { get; set; }

    /// <summary>
    /// Path of the session file. When set, takes precedence over
    /// <see cref="SessionDirectory"/>. The file is created if it does not exist, and reopened
    /// (continuing its conversation) if it does.
    /// </summary>
    public string SessionFile { get; set; }

    /// <summary>
    /// Directory holding the agent's session files, one JSON file per session.
    /// Defaults to the <c>MINI_AGENT_SESSION_DIR</c> environment variable and, failing that,
    /// the user's config directory (<c>mini-agent/sessions</c>). Used when
    /// <see cref="SessionFile"/> is not set.
    /// </summary>
    public string SessionDirectory { get; set; }

    /// <summary>
    /// Working directory for the bash tool. Defaults to the current process working directory.
    /// </summary>
    public string WorkingDirectory { get; set; }

    /// <summary>
    /// HTTP message handler used for every outgoing model request, and for the bearer token
    /// exchange. Defaults to a shared <see cref="SocketsHttpHandler"/>.
    /// </summary>
    public HttpMessageHandler HttpMessageHandler { get; set; }

    /// <summary>
    /// Factory that supplies the client for a model in place of the built-in provider clients.
    /// </summary>
    public Func<ModelDefinition, IModelClient> ModelClientOverride { get; set; }

    /// <summary>
    /// Additional models offered alongside the built-in catalog. A model whose <see cref="ModelDefinition.Id"/>
    /// and <see cref="ModelDefinition.Provider"/> match a built-in replaces it.
    /// </summary>
    public List<ModelDefinition> Models { get; set; } = [];

    /// <summary>
    /// <c>User-Agent</c> header sent with Anthropic OAuth requests, which the API checks to identify
    /// the client.
    /// </summary>
    public string UserAgent { get; set; }

    /// <summary>
    /// Name of the HTTP header that carries the session identifier on OpenAI requests and on
    /// the OpenAI subscription (Codex) websocket. Defaults to <c>X-Mini-Agent-Session</c>.
    /// </summary>
    public string SessionHeaderName { get; set; }

    /// <summary>
    /// Skips <c>AGENTS.md</c> discovery entirely. Equivalent to <see cref="LoadClaudeMd"/> and
    /// <see cref="LoadAgentsMd"/> both being false.
    /// </summary>
    public bool DisableContextFiles { get; set; }

    /// <summary>
    /// Whether to read <c>CLAUDE.md</c> as context. Null (the default) defers to the
    /// <c>MINI_LOAD_CLAUDE_MD</c> environment variable, then to enabled. Honoured independently of
    /// <see cref="LoadAgentsMd"/>.
    /// </summary>
    public bool? LoadClaudeMd { get; set; }

    /// <summary>
    /// Whether to read <c>AGENTS.md</c> as context. Null (the default) defers to the
    /// <c>MINI_LOAD_AGENTS_MD</c> environment variable, then to enabled. Honoured independently of
    /// <see cref="LoadClaudeMd"/>.
    /// </summary>
    public bool? LoadAgentsMd { get; set; }

    /// <summary>
    /// Skips skills discovery entirely.
    /// </summary>
    public bool DisableSkills { get; set; }

    /// <summary>
    /// Skill to force-include in the prompt, by name. Resolved with
    /// <c>SkillsDiscovery.FindSkill</c>, which also honours custom names containing
    /// whitespace and punctuation. Unknown names make constructing the agent fail.
    /// </summary>
    public string Skill { get; set; }

    /// <summary>
    /// Replaces the built-in system prompt entirely. No context files or skills are appended.
    /// </summary>
    public string SystemPromptOverride { get; set; }

    /// <summary>
    /// Environment variables substituted into models.json api key values and header values (the literal
    /// <c>![command]</c> form is never affected); they take precedence over the process environment.
    /// The API's env settings map of name-to-value, as a settings file passes it.
    /// </summary>
    public Dictionary<string, string> Variables { get; set; } = [];

    /// <summary>
    /// Text appended to the built-in system prompt with no context files or skills.
    /// Ignored when <see cref="SystemPromptOverride"/> is set.
    /// </summary>
    public string AppendSystemPrompt { get; set; }

    /// <summary>
    /// Tools to hide from the model by name — built-ins or extra tools. Other built-ins
    /// (<c>bash</c>, the file tools and <c>code_search</c>) stay usable. Names that match
    /// nothing make constructing the agent fail.
    /// </summary>
    public IReadOnlyCollection<string> DisabledTools { get; set; }

    /// <summary>
    /// Extra tools appended to the built-in tools. A tool whose name matches a built-in replaces it.
    /// </summary>
    public List<IAgentTool> ExtraTools { get; set; } = [];

    /// <summary>
    /// Per-attempt timeout for a tool execution. When it elapses, in-flight work belonging to
    /// that attempt is cancelled. Defaults to <see cref="DefaultToolCallTimeout"/>, which
    /// disables the timeout.
    /// </summary>
    public TimeSpan ToolCallTimeout { get; set; } = DefaultToolCallTimeout;

    /// <summary>
    /// Default per-call limit on model-generated tokens, corresponding to the profile
    /// <c>maxOutputTokens</c> setting. Null defers to the model definition's limit.
    /// </summary>
    public int? MaxOutputTokens { get; set; }

    /// <summary>
    /// Thinking-token budget attached to every model request, corresponding to the profile
    /// <c>thinkingBudget</c> setting. Only meaningful for models that reason; ignored
    /// elsewhere. Null leaves the budget to the provider's own default.
    /// </summary>
    public int? ThinkingBudgetTokens { get; set; }

    /// <summary>
    /// Disables marking the last conversation message as a prompt-cache breakpoint for models
    /// with automatic prompt caching (Anthropic). Breakpoint marking is on by default; one suffix
    /// message is rewritten per turn, so the prefix stays untouched and the cache written for the
    /// previous turn becomes reusable.
    /// </summary>
    public bool DisableConversationCacheBreakpoint { get; set; }

    /// <summary>
    /// Disables client-side caching of <c>code_search</c> query embeddings on the OpenAI
    /// Responses path. The cache is on by default and keyed by search database geometry.
    /// </summary>
    public bool DisableSearchCache { get; set; }

    /// <summary>
    /// Maximum number of <c>code_search</c> blocks to process in parallel. Null lets the
    /// tool use its default (concurrency matching the number of batchable blocks,
    /// up to 8).
    /// </summary>
    public int? SearchMaxParallelism { get; set; }

    /// <summary>
    /// Warning sink, defaulting to standard error.
    /// </summary>
    public Action<string> WarningSink { get; set; }

    /// <summary>
    /// Receives a line for every retried model request, both the scheduled retry and each
    /// wait, which is what the coding agent reports as retrying and retried messages.
    /// No sink means quiet handled retries.
    /// </summary>
    public Action<string> RetrySink { get; set; }

    /// <summary>
    /// Receives a line for startup status messages — the resolved API after credential
    /// discovery. No sink means no startup chatter.
    /// </summary>
    public Action<string> InformationSink { get; set; }

    /// <summary>
    /// Compaction policy. Manual compaction is always available; set
    /// <see cref="CompactionSettings.Enabled"/> for the automatic checks before prompts and
    /// after turns.
    /// </summary>
    public CompactionSettings Compaction { get; set; } = new();

    /// <summary>
    /// How many extra parallel requests the bash tool may run concurrently. Default is
    /// 5, giving up to 6 in flight total.
    /// </summary>
    public int? ParallelBashThreads { get; set; }

    /// <summary>
    /// Time to wait after a failed attempt before retrying.
    /// </summary>
    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(5);
}
