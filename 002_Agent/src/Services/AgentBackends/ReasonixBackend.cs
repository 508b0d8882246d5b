using Agent.Data;
using Agent.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Services.AgentBackends
{
    /// <summary>
    /// Agent backend for Reasonix, a terminal DeepSeek-native coding agent. Reasonix streams
    /// `--output-format stream-json` events, one JSON object per line.
    ///
    /// The translator maps each stream-json event into chat messages:
    /// text deltas  -> output content streamed into the active assistant carrier,
    /// reasoning   -> thinking content,
    /// tool_dispatch/tool_result -> toolUse / toolResult,
    /// usage + result -> usage info and terminal turn status, and
    /// AskUserQuestion dispatches -> toolUse that stops the process for a user answer.
    /// </summary>
public class ReasonixBackend : AgentBackendBase
{
    /// <summary>
    /// The assistant message currently accumulating this turn's text/thinking
    /// </summary>
    private ChatMessage? _currentAssistant;

    /// <summary>
    /// Content object mutated as deltas arrive on _currentAssistant
    /// </summary>
    private AssistantMessageContent? _assistantContent;

    /// <summary>
    /// Last output/thinking carrier message created this turn, used for the turn-end usage attach
    /// </summary>
    private ChatMessage? _lastAssistantOutput;

    /// <summary>
    /// Start of the current segment; the ProcessingTimeMs baseline when usage is attached
    /// </summary>
    private DateTime _segmentStartTime;

    /// <summary>
    /// True once a step produced a streamed text/reasoning delta. <c>message</c> events after this point are
    /// cumulative dumps of content already carried by that step's message
    /// </summary>
    private bool _stepContentStreamed;

    /// <summary>
    /// Count of usage events attached this turn; zero at <c>result</c> means usage never arrived per call
    /// </summary>
    private int _usageEventsSeen;

    /// <summary>
    /// Set once a terminal result event has been processed
    /// </summary>
    private bool _resultProcessed;

    /// <summary>
    /// True once EnsureReasonixHome has run; its result is cached in _providerHome
    /// </summary>
    private bool _providerHomeResolved;

    private string? _providerHome;

    /// <summary>
    /// True once a custom provider was actually seeded; gates "--model custom"
    /// </summary>
    private bool _customProviderSeeded;

    /// <summary>
    /// Set when a custom provider was selected but its config is incomplete; the turn is surfaced as a
    /// diagnostic error instead of launching Reasonix with no credentials
    /// </summary>
    private string? _customConfigError;

    /// <summary>
    /// Per-chat <c>REASONIX_HOME</c> directory, lazily resolved by GetReasonixHomePath.
    /// </summary>
    private string? _reasonixHomePath;

    public ReasonixBackend(
        int chatId,
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        ILogger<ReasonixBackend> logger,
        IServiceScopeFactory scopeFactory,
        ModelService modelService,
        Agent.Services.Proxy.IProxyPortProvider? proxyPortProvider = null)
        : base(chatId, settingsService, chatService, workspaceService, logger, scopeFactory, modelService, proxyPortProvider)
    {
    }

    /// <summary>
    /// Stderr is shown as an error only when the run ended with no result event and was not stopped
    /// by the user.
    /// </summary>
    protected override bool ShouldSurfaceErrorBuffer => !_resultProcessed && !_stopRequested;

    /// <summary>
    /// Reasonix auto-loads the <c>REASONIX.md</c> skill-memory file in the chat home. The backend writes that file
    /// from the attached skill on every turn (and removes it when there is none).
    /// </summary>
    public override bool HasSkillInstructionChannel => true;

    protected override bool HasBuiltInSkillLoader => true;

    /// <summary>
    /// Reasonix log lines carry the level as their third space-separated token. INFO, WARN/WARNING and DEBUG lines
    /// go to the backend log only; all other lines are passed to the base handler unchanged.
    /// </summary>
    protected override void OnProcessErrorLine(string? data)
    {
        // Splitting into at most 4 keeps the message text intact in the last part; only the third
        // token is read as the level.
        var trimmed = data?.Trim();
        var parts = trimmed?.Split(' ', 4);
        if (parts != null && parts.Length >= 3)
        {
            switch (parts[2])
            {
                case "INFO":
                    _logger.LogInformation("[Chat {ChatId}] Reasonix stderr: {Line}", _chatId, trimmed);
                    return;
                case "WARN":
                case "WARNING":
                    _logger.LogWarning("[Chat {ChatId}] Reasonix stderr: {Line}", _chatId, trimmed);
                    return;
                case "DEBUG":
                    _logger.LogDebug("[Chat {ChatId}] Reasonix stderr: {Line}", _chatId, trimmed);
                    return;
            }
        }

        // Lines without a known level keep the base handling, which may surface them as errors.
        base.OnProcessErrorLine(data);
    }

    /// <summary>
    /// Resolves the model id to pass to <c>--model</c>.
    ///
    /// When the profile opts into a custom provider (<c>REASONIX_BASE_URL</c>), the model is the seeded
    /// <c>custom</c> provider name (or none if seeding failed). Otherwise the per-chat override wins, then the
    /// profile's <c>MODEL</c>; with neither set the flag is omitted and Reasonix's own default applies.
    /// </summary>
    private string? ResolveModel(string? requestedModel)
    {
        Dictionary<string, string>? vars = null;
        try
        {
            vars = ResolveChatVariables();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to resolve env vars for Reasonix model", _chatId);
        }

        // A custom provider is opted into only when the profile names an actual upstream endpoint.
        if (vars != null && vars.TryGetValue("REASONIX_BASE_URL", out var customBaseUrl) && !string.IsNullOrWhiteSpace(customBaseUrl))
        {
            // Seeding here sets _customProviderSeeded; without it the model would always resolve
            // to none on the first call.
            EnsureReasonixHome();                               // seeds the custom config.toml + .env
            // Returning null when seeding failed omits --model, since "custom" would name a
            // provider that was never written.
            return _customProviderSeeded ? "custom" : null;
        }

        // "default" is treated as no override, like an empty value.
        if (!string.IsNullOrEmpty(requestedModel) && requestedModel != "default")
        {
            return requestedModel;
        }

        if (vars != null && vars.TryGetValue("MODEL", out var profileModel) && !string.IsNullOrWhiteSpace(profileModel))
        {
            return profileModel;
        }

        // No per-chat override and no profile model: let Reasonix's own default apply.
        return null;
    }

    /// <summary>
    /// The per-chat Reasonix home dir, lazily resolved under REASONIX_HOME, or under ~/.reasonix when that
    /// variable is not set.
    /// </summary>
    private string GetReasonixHomePath()
    {
        if (_reasonixHomePath == null)
        {
            var reasonixBase = Environment.GetEnvironmentVariable("REASONIX_HOME");
            if (string.IsNullOrWhiteSpace(reasonixBase))
            {
                reasonixBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".reasonix");
            }
            // The per-chat subfolder keeps each chat's config, keys and transcripts apart even
            // when REASONIX_HOME is shared.
            _reasonixHomePath = Path.Combine(reasonixBase, "agent", "chats", $"chat-{_chatId}");
        }

        return _reasonixHomePath;
    }

    /// <summary>
    /// Provisions the per-chat Reasonix home from the active LLM profile. For the custom-upstream opt-in
    /// (<c>REASONIX_BASE_URL</c>) the profile is written as a Reasonix provider in the per-chat <c>config.toml</c>;
    /// the secret keys go in the per-chat <c>.env</c>. Returns the home path, or null when nothing was seeded.
    /// </summary>
    private string? EnsureReasonixHome()
    {
        // The result is cached per backend instance, so a profile edited mid-life is not picked up
        // until a new instance is made.
        if (_providerHomeResolved)
        {
            return _providerHome;
        }

        // Marked resolved before the work so a failure below is not retried on every call within
        // the same instance.
        _providerHomeResolved = true;

        Dictionary<string, string>? vars;
        try
        {
            vars = ResolveChatVariables();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to resolve env vars for Reasonix home", _chatId);
            // A failed lookup leaves _customConfigError unset, so the turn still launches with no
            // seeded home.
            return null;
        }

        var deepSeekKey = vars.GetValueOrDefault("DEEPSEEK_API_KEY", "");
        var openAiKey = vars.GetValueOrDefault("OPENAI_API_KEY", "");
        var openAiBaseUrl = vars.GetValueOrDefault("OPENAI_BASE_URL", "");
        var customApiKey = vars.GetValueOrDefault("REASONIX_API_KEY", "");
        var customBaseUrl = vars.GetValueOrDefault("REASONIX_BASE_URL", "");
        var customModel = vars.GetValueOrDefault("REASONIX_MODEL", "");
        if (string.IsNullOrWhiteSpace(customModel))
        {
            customModel = vars.GetValueOrDefault("MODEL", "");
        }

        var customUpstreamOptIn = !string.IsNullOrWhiteSpace(customBaseUrl);

        // An incomplete custom upstream must NOT launch Reasonix, so it surfaces as a diagnostic on the turn
        // (SendMessageAsync checks _customConfigError).
        if (customUpstreamOptIn && (string.IsNullOrWhiteSpace(customApiKey) || string.IsNullOrWhiteSpace(customModel)))
        {
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(customApiKey))
            {
                missing.Add("REASONIX_API_KEY");
            }
            if (string.IsNullOrWhiteSpace(customModel))
            {
                missing.Add("REASONIX_MODEL (or MODEL)");
            }
            _customConfigError = $"Custom Reasonix provider is enabled (REASONIX_BASE_URL is set) but is missing: {string.Join(", ", missing)}. To route Reasonix through an OpenAI-compatible endpoint such as OpenRouter, set REASONIX_BASE_URL, REASONIX_API_KEY, and a model (REASONIX_MODEL, or MODEL). REASONIX_BASE_URL may be the API root or a full endpoint URL (URLs ending in /responses, /chat/completions, or /v1/messages are normalized to the matching protocol); REASONIX_KIND (openai, responses, anthropic) overrides the protocol.";
            _logger.LogWarning("[Chat {ChatId}] Reasonix custom provider incomplete; skipping config seed. Missing: {Missing}", _chatId, string.Join(", ", missing));
            return null;
        }

        var anyProviderKeySet = !string.IsNullOrWhiteSpace(deepSeekKey) || !string.IsNullOrWhiteSpace(customApiKey) || !string.IsNullOrWhiteSpace(openAiKey);
        // With no key at all nothing is written, and Reasonix runs on the environment alone.
        if (!customUpstreamOptIn && !anyProviderKeySet)
        {
            return null;
        }

        var explicitKind = vars.GetValueOrDefault("REASONIX_KIND", "");
        var customAgentBaseUrl = NormalizeCustomEndpoint(customBaseUrl, explicitKind, out var customKind);
        var home = GetReasonixHomePath();
        Directory.CreateDirectory(home);

        // config.toml carries no secrets. Custom upstreams are keyed by the name `custom` so the
        // `--model custom` passed by BuildCommandArgs resolves there.
        var toml = new StringBuilder();

        if (customUpstreamOptIn)
        {
            // default_model and the provider name must both be "custom" to match the "--model
            // custom" argument.
            toml.Append("default_model = \"custom\"\n\n");
            toml.Append("[[providers]]\n");
            toml.Append("name = \"custom\"\n");
            toml.Append($"kind = \"{TomlEscape(customKind)}\"\n");
            toml.Append($"base_url = \"{TomlEscape(customAgentBaseUrl)}\"\n");
            toml.Append($"model = \"{TomlEscape(customModel)}\"\n");
            // The provider names its key variable instead of holding the key, so the secret lives
            // only in .env.
            toml.Append("api_key_env = \"REASONIX_API_KEY\"\n");
            // OpenCode Responses endpoints run in stateless responses mode.
            if (string.Equals(customKind, "responses", StringComparison.OrdinalIgnoreCase)
                && IsOpenCodeEndpoint(customAgentBaseUrl))
            {
                toml.Append("responses_mode = \"stateless\"\n");
            }
            toml.Append("\n");

            _customProviderSeeded = true;
        }

        // Bash sandbox off and all permissions allowed.
        toml.Append("[sandbox]\nbash = \"off\"\n\n");
        toml.Append("[permissions]\n");
        toml.Append("mode = \"allow\"\n");
        toml.Append("allow_dynamic_bash = true\n");
        toml.Append("allow = [\"Bash\"]\n");

        // config.toml is overwritten whole on each seed; the skills row is re-merged afterwards by
        // EnsureSkillChannel.
        File.WriteAllText(Path.Combine(home, "config.toml"), toml.ToString());

        // Secret keys live in the per-chat .env.
        var env = new StringBuilder();

        if (!string.IsNullOrWhiteSpace(deepSeekKey))
        {
            env.Append($"DEEPSEEK_API_KEY=\"{DotEnvEscape(deepSeekKey)}\"\n");
        }
        if (!string.IsNullOrWhiteSpace(openAiKey))
        {
            env.Append($"OPENAI_API_KEY=\"{DotEnvEscape(openAiKey)}\"\n");
        }
        if (!string.IsNullOrWhiteSpace(openAiBaseUrl))
        {
            env.Append($"OPENAI_BASE_URL=\"{DotEnvEscape(openAiBaseUrl)}\"\n");
        }
        if (!string.IsNullOrWhiteSpace(customApiKey))
        {
            env.Append($"REASONIX_API_KEY=\"{DotEnvEscape(customApiKey)}\"\n");
        }

        // .env is always rewritten, so keys removed from the profile do not linger from a previous
        // seed.
        File.WriteAllText(Path.Combine(home, ".env"), env.ToString());

        _logger.LogDebug("[Chat {ChatId}] Seeded Reasonix home at {Home} (custom={Custom})", _chatId, home, customUpstreamOptIn);
        _providerHome = home;
        return home;
    }

    /// <summary>
    /// Delivers the attached Skill as a <c>REASONIX.md</c> skill-memory file in the chat home and adds the working
    /// directory's <c>.claude/skills</c> folder to the <c>[skills] paths</c> row of config.toml. With no Skill
    /// attached the file and the row are removed, so a re-pointed chat never loads a stale Skill.
    /// </summary>
    private bool EnsureSkillChannel(ProcessStartInfo startInfo)
    {
        // An empty line means no Skill is attached, and the channel is withdrawn.
        var instruction = BuildSkillInstructionLine(_chatService.GetChatById(_chatId)?.Skill, false);
        if (instruction.Length == 0)
        {
            WithdrawSkillChannel(startInfo);
            return false;
        }

        try
        {
            var home = GetReasonixHomePath();
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, SkillMemoryFileName), instruction + "\n");

            MergeSkillPathsRow(home, SkillsRootFor(startInfo), include: true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to write the Reasonix skill channel; the skill will not be delivered this turn", _chatId);
            return false;
        }
    }

    private void WithdrawSkillChannel(ProcessStartInfo startInfo)
    {
        try
        {
            var home = GetReasonixHomePath();
            var memoryPath = Path.Combine(home, SkillMemoryFileName);
            if (File.Exists(memoryPath))
            {
                File.Delete(memoryPath);
            }

            MergeSkillPathsRow(home, SkillsRootFor(startInfo), include: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to withdraw the Reasonix skill channel", _chatId);
        }
    }

    private static string SkillsRootFor(ProcessStartInfo startInfo)
    {
        return Path.Combine(startInfo.WorkingDirectory, ".claude", "skills");
    }

    /// <summary>
    /// Keeps the home's `[skills] paths` row in step with skill presence, leaving the rest of config.toml intact:
    /// the row is written while a Skill is attached and removed when it is not.
    /// </summary>
    private static void MergeSkillPathsRow(string home, string skillsRoot, bool include)
    {
        var configPath = Path.Combine(home, "config.toml");
        var row = $"paths = [\"{TomlEscape(skillsRoot)}\"]";

        if (!File.Exists(configPath))
        {
            if (include)
            {
                File.WriteAllText(configPath, $"[skills]\n{row}\n");
            }
            return;
        }

        // Split on '\n' only, so a CRLF file keeps its '\r' on each line; the trim below still
        // matches headers.
        var lines = File.ReadAllText(configPath).Split('\n');

        var skillsHeader = -1;
        var pathsRow = -1;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // Only the first [skills] header counts; a later duplicate is treated as an ordinary
            // line.
            if (line == "[skills]" && skillsHeader < 0)
            {
                skillsHeader = i;
            }
            else if (skillsHeader >= 0 && line.StartsWith("paths", StringComparison.Ordinal))
            {
                pathsRow = i;
            }
            else if (skillsHeader >= 0 && pathsRow < 0 && line.Length > 0 && line[0] == '[' && line != "[skills]")
            {
                break;
            }
        }

        if (pathsRow >= 0)
        {
            // Nothing to do when the row already reflects the requested presence of skillsRoot.
            if (lines[pathsRow].Contains(skillsRoot, StringComparison.Ordinal) == include)
            {
                return;
            }

            // A null marks the row for removal; the join below drops it while leaving the other
            // lines in place.
            lines[pathsRow] = include ? row : null!;
        }
        else if (include)
        {
            if (skillsHeader < 0)
            {
                // With no [skills] table, one is appended at the end so no existing table gets a
                // stray key.
                var existing = string.Join("\n", lines).TrimEnd();
                File.WriteAllText(configPath, $"{existing}\n\n[skills]\n{row}\n");
                return;
            }

            // The row goes right after the header so it lands inside the [skills] table.
            lines = InsertLine(lines, skillsHeader + 1, row);
        }
        else
        {
            return;
        }

        File.WriteAllText(configPath, string.Join("\n", lines.Where(line => line != null)));
    }

    private static string[] InsertLine(string[] lines, int index, string line)
    {
        var result = new string[lines.Length + 1];
        Array.Copy(lines, 0, result, 0, index);
        result[index] = line;
        Array.Copy(lines, index, result, index + 1, lines.Length - index);
        return result;
    }

    /// <summary>
    /// Escapes a value for embedding in a double-quoted TOML string. Secrets stay in the per-chat .env file
    /// (see DotEnvEscape), not in TOML.
    /// </summary>
    private static string TomlEscape(string value)
    {
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Escapes a value for embedding in a double-quoted .env string.
    /// </summary>
    private static string DotEnvEscape(string value)
    {
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static bool IsOpenCodeEndpoint(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && string.Equals(uri.Host, "opencode.ai", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Custom endpoints can be supplied either as an API root (`https://api.example.com/v1`) or as a concrete endpoint path.
    /// Reasonix's provider model has separate endpoint paths per protocol, so strip the path suffix and infer the kind
    /// unless the operator explicitly supplied one.
    /// </summary>
    private static string NormalizeCustomEndpoint(string rawBaseUrl, string explicitKind, out string kind)
    {
        kind = string.IsNullOrWhiteSpace(explicitKind) ? "openai" : explicitKind.Trim();

        var url = (rawBaseUrl ?? "").Trim().TrimEnd('/');
        if (url.EndsWith(ResponsesSuffix, StringComparison.Ordinal))
        {
            url = url[..^ResponsesSuffix.Length].TrimEnd('/');
            // An explicit REASONIX_KIND wins over the kind inferred from the suffix, but the path
            // is still stripped.
            if (string.IsNullOrWhiteSpace(explicitKind)) { kind = "responses"; }
        }
        else if (url.EndsWith(ChatCompletionsSuffix, StringComparison.Ordinal))
        {
            url = url[..^ChatCompletionsSuffix.Length].TrimEnd('/');
            if (string.IsNullOrWhiteSpace(explicitKind)) { kind = "openai"; }
        }
        else if (url.EndsWith(MessagesSuffix, StringComparison.Ordinal))
        {
            url = url[..^MessagesSuffix.Length].TrimEnd('/');
            if (string.IsNullOrWhiteSpace(explicitKind)) { kind = "anthropic"; }
        }

        return url;
    }

    /// <summary>
    /// Locates the on-disk Reasonix session file for a session id under the home's <c>projects</c> tree, falling
    /// back to the temp-area projects tree. Only an exact file-name match counts. Returns the absolute path, or null
    /// when the file isn't there.
    /// </summary>
    private string? FindSessionFile(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return null;
        }

        var projectsDir = Path.Combine(GetReasonixHomePath(), "projects");
        if (!Directory.Exists(projectsDir))
        {
            return null;
        }

        var fileName = sessionId + JsonlSuffix;
        try
        {
            var located = FindExactSessionFile(projectsDir, fileName);
            if (located != null)
            {
                return located;
            }

            // A fallback under the temp path is checked only when the home tree has no match.
            var fallbackProjectsDir = Path.Combine(Path.GetTempPath(), "reasonix-agent", $"chat-{_chatId}", "projects");
            if (Directory.Exists(fallbackProjectsDir))
            {
                return FindExactSessionFile(fallbackProjectsDir, fileName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to locate Reasonix session file {Session}", _chatId, sessionId);
        }

        return null;
    }

    private static string? FindExactSessionFile(string projectsDir, string fileName)
    {
        // The file-name pattern can match more loosely than an exact name on some platforms, so
        // names are compared exactly below.
        foreach (var candidate in Directory.GetFiles(projectsDir, fileName, SearchOption.AllDirectories))
        {
            if (Path.GetFileName(candidate) == fileName)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Lists every Reasonix transcript id on disk paired with its file's last-modified time, walking the
    /// project buckets. Used both to snapshot the baseline before a run and to recover the session a run produced when
    /// the <c>result</c> event is lost (e.g. the process is killed on Stop before it can emit one).
    /// </summary>
    private List<(string Id, DateTime Mtime)> ListTranscriptIds()
    {
        var result = new List<(string, DateTime)>();
        try
        {
            var projectsDir = Path.Combine(GetReasonixHomePath(), "projects");
            if (!Directory.Exists(projectsDir))
            {
                return result;
            }

            foreach (var path in Directory.GetFiles(projectsDir, "*", SearchOption.AllDirectories))
            {
                if (TryGetSessionId(Path.GetFileName(path), out var id))
                {
                    result.Add((id, SafeGetMtimeUtc(path)));
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to scan Reasonix transcripts", _chatId);
        }

        return result;
    }

    /// <summary>
    /// Reads a file's last-modified time in UTC, returning <see cref="DateTime.MinValue"/> (so the file sorts last) if
    /// the timestamp can't be read.
    /// </summary>
    private static DateTime SafeGetMtimeUtc(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch
        {
            // MinValue makes an unreadable file the least preferred candidate when picking the
            // newest transcript.
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Taken before a run so the run's own session file can be recovered later even if the <c>result</c> event is lost.
    /// </summary>
    private HashSet<string> SnapshotTranscriptIds()
    {
        return new HashSet<string>(ListTranscriptIds().Select(t => t.Id), StringComparer.Ordinal);
    }

    /// <summary>
    /// The most recently modified transcript not present in <paramref name="knownIds"/>.
    /// </summary>
    private string? NewestTranscriptIdSince(HashSet<string>? knownIds)
    {
        return ListTranscriptIds()
            .Where(t => knownIds == null || !knownIds.Contains(t.Id))
            .OrderByDescending(t => t.Mtime)
            .Select(t => t.Id)
            .FirstOrDefault();
    }

    private static bool TryGetSessionId(string? fileName, out string id)
    {
        id = null!;
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        // ".jsonl.meta" is checked before ".jsonl" so a meta file yields the bare id rather than a
        // name ending in ".jsonl".
        if (fileName.EndsWith(MetaSuffix, StringComparison.Ordinal))
        {
            id = fileName[..^MetaSuffix.Length];
        }
        else if (fileName.EndsWith(JsonlSuffix, StringComparison.Ordinal) && !fileName.EndsWith(EventsJsonlSuffix, StringComparison.Ordinal))
        {
            id = fileName[..^JsonlSuffix.Length];
        }
        else
        {
            return false;
        }

        // A bare suffix with nothing before it yields an empty id and is rejected.
        return id.Length > 0;
    }

    public static bool IsBinaryPresent()
    {
        return TryResolvePath(out _);
    }

    private static bool TryResolvePath(out string path)
    {
        return BackendBinaryLocator.TryFind(
            Environment.GetEnvironmentVariable("REASONIX_PATH"),
            BackendBinaryLocator.OsExecutableName("reasonix"),
            out path);
    }

    protected override string GetExecutablePath()
    {
        if (TryResolvePath(out var path))
        {
            return path;
        }

        throw new FileNotFoundException(
            "Reasonix CLI not found in PATH. Install it: npm install -g reasonix (or: brew install esengine/reasonix/reasonix). " +
            "You can also set REASONIX_PATH to the binary.");
    }

    protected override string[] BuildCommandArgs(string? sessionId, string? model, string workingDirectory)
    {
        var args = new List<string> { "run" };

        // Line-by-line JSON events.
        args.Add("--output-format");
        args.Add("stream-json");

        // Headless: there is no UI to approve tool calls.
        args.Add("--permission-mode");
        args.Add("bypassPermissions");

        // Pin Reasonix's workspace to the chat working dir.
        args.Add("--dir");
        args.Add(workingDirectory);
        // Allow access beyond the working directory ("/" is unrestricted)
        args.Add("--add-dir");
        args.Add("/");

        // Model selection: see ResolveModel. Omit --model entirely when none is resolved.
        var resolvedModel = ResolveModel(model);
        if (!string.IsNullOrEmpty(resolvedModel))
        {
            args.Add("--model");
            args.Add(resolvedModel);
        }

        // Session continuation: resolve the session id to its .jsonl file and pass the absolute path to --resume.
        if (!string.IsNullOrEmpty(sessionId))
        {
            var sessionFile = FindSessionFile(sessionId);
            if (sessionFile != null)
            {
                args.Add("--resume");
                args.Add(sessionFile);
            }
            else
            {
                _logger.LogWarning("[Chat {ChatId}] Reasonix session file for {Session} not found; falling back to --continue", _chatId, sessionId);
                args.Add("--continue");
            }
        }

        return args.ToArray();
    }

    protected override void ConfigureEnvironment(ProcessStartInfo startInfo)
    {
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        startInfo.Environment["LANG"] = "en_US.UTF-8";
        startInfo.Environment["LC_ALL"] = "en_US.UTF-8";

        Dictionary<string, string> variables;
        try
        {
            variables = ResolveChatVariables();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load model for chat {ChatId}", _chatId);
            variables = new Dictionary<string, string>();
        }

        foreach (var (key, value) in variables)
        {
            startInfo.Environment[key] = value;
            _logger.LogDebug("Set environment variable {Key} for chat {ChatId}", key, _chatId);
        }

        foreach (System.Collections.DictionaryEntry systemEnvVar in Environment.GetEnvironmentVariables())
        {
            var key = (string)systemEnvVar.Key;
            var value = (string?)systemEnvVar.Value;
            if (!string.IsNullOrEmpty(key) && value != null)
            {
                startInfo.Environment.TryAdd(key, value);
            }
        }

        // Point Reasonix at the per-chat home seeded from the active profile.
        var reasonixHome = EnsureReasonixHome();
        // The skill channel is written after seeding because seeding rewrites config.toml and
        // would drop the skills row.
        var skillChannel = EnsureSkillChannel(startInfo);
        if (!string.IsNullOrEmpty(reasonixHome))
        {
            startInfo.Environment["REASONIX_HOME"] = reasonixHome;
        }
        else if (skillChannel)
        {
            // No provider config was seeded: still point at the home holding the skill file.
            startInfo.Environment["REASONIX_HOME"] = GetReasonixHomePath();
        }
    }

    public override async Task<string> SendMessageAsync(
        string message,
        bool planMode = false,
        bool thinkingMode = false,
        string? sessionId = null,
        string? model = null,
        List<ImageData>? images = null,
        Func<Task>? onMessageSavedToChat = null)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "Empty message";
        }

        if (images is { Count: > 0 })
        {
            _logger.LogWarning("[Chat {ChatId}] Image input is not supported by the Reasonix backend; ignoring {Count} image(s)", _chatId, images.Count);
        }

        _onMessageSavedToChatCallback = onMessageSavedToChat;

        var userMessage = new ChatMessage
        {
            ChatId = _chatId,
            Role = "user",
            MessageType = "userInput",
            SessionId = sessionId,
            Raw = JsonSerializer.Serialize(new { role = "user", content = message }),
            CreatedAt = DateTime.UtcNow
        };
        userMessage.Content = new UserInputMessageContent { Text = message };
        SaveMessage(userMessage);
        RaiseMessage(userMessage);

        try
        {
            var workingDirectory = _workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory();

            // Building the args also seeds the per-chat home through ResolveModel, before
            // ConfigureEnvironment runs.
            var commandArgs = new List<string>(BuildCommandArgs(sessionId, model, workingDirectory));

            // The prompt, with the write protocol appended, follows `--`.
            commandArgs.Add("--");
            // Placed after "--" so a prompt starting with a dash is not read as a CLI option.
            commandArgs.Add(AppendWriteProtocol(message));

            // A custom upstream that is selected but incomplete must not launch Reasonix with no credentials.
            // Surface the diagnostic as a normal in-chat error instead.
            if (!string.IsNullOrEmpty(_customConfigError))
            {
                var configErrorMessage = NewAssistant("error", "");
                configErrorMessage.Content = new ErrorContent { Message = _customConfigError };
                SaveMessage(configErrorMessage);
                RaiseMessage(configErrorMessage);
                return _customConfigError;
            }

            SetProcessing(true);
            _segmentStartTime = DateTime.UtcNow;
            _currentAssistant = null;
            _assistantContent = null;
            _lastAssistantOutput = null;
            // Per-turn state is reset here, after the config check, so a blocked turn leaves the
            // previous turn's state untouched.
            _stepContentStreamed = false;
            _usageEventsSeen = 0;
            _resultProcessed = false;
            _stopRequested = false;
            _dispatchedToolIds = new HashSet<string>(StringComparer.Ordinal);
            ClearErrorBuffer();
            // The snapshot must come before the process starts; a snapshot taken later would
            // already contain this run's transcript and recovery would find nothing.
            _preRunTranscriptIds = SnapshotTranscriptIds();

            await StartProcessAsync(commandArgs.ToArray(), workingDirectory);
            return "Message sent";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] Failed to start Reasonix process", _chatId);
            SetProcessing(false);

            var errorMessage = NewAssistant("error", "");
            errorMessage.Content = new ErrorContent { Message = "Failed to start Reasonix process: " + ex.Message };
            SaveMessage(errorMessage);
            RaiseMessage(errorMessage);
            return "Failed to start Reasonix process: " + ex.Message;
        }
    }

    public override async Task StopAsync(bool addStopErrorMessage = true)
    {
        // Set first so output lines arriving during the stop are ignored and the result error is
        // suppressed.
        _stopRequested = true;
        try
        {
            var process = _process;
            if (process != null && !process.HasExited)
            {
                // The captured local was checked, but the field is passed; if the field was
                // cleared in between, the call gets null and the failure is logged by the catch.
                await StopProcessGracefullyAsync(_process);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Reasonix stop failed", _chatId);
        }

        // Recover the session id when Stop came before Reasonix emitted a result event - without it the next
        // message starts a blank session instead of resuming this one. The run's own session file is the most
        // recently modified transcript that wasn't there before the run started.
        if (string.IsNullOrEmpty(_currentSessionId))
        {
            // Only transcripts absent before the run count, so an older session in the same home
            // is never mistaken for this run's; if several are new, the newest by write time wins.
            var recovered = NewestTranscriptIdSince(_preRunTranscriptIds);
            if (!string.IsNullOrEmpty(recovered))
            {
                CaptureSessionId(recovered);
            }
        }

        // Processing is cleared only after the id recovery so the next message sees the recovered
        // session.
        SetProcessing(false);
        if (addStopErrorMessage)
        {
            const string stopError = "Reasonix was manually stopped";
            var errorMessage = NewAssistant("error", "");
            errorMessage.Content = new ErrorContent { Message = stopError };
            SaveMessage(errorMessage);
            RaiseMessage(errorMessage);
        }
    }

    /// <summary>
    /// Stops the Reasonix process gracefully, with a hard kill as a bounded backstop.
    /// Three stages:
    /// 1. Linux: SIGTERM the descendant subtree. Linux-only because kill(2) is a POSIX syscall;
    /// other platforms skip to stage 3.
    /// 2. Wait up to GracefulExitTimeoutMs for the parent to exit on its own.
    /// 3. Hard kill via Process.Kill(true) and bound the second wait, so a frozen process cannot
    /// wedge the caller indefinitely.
    /// </summary>
    private async Task StopProcessGracefullyAsync(Process process)
    {
        if (OperatingSystem.IsLinux())
        {
            var sent = false;
            try
            {
                // Only descendants are signalled, never the root process; the root is expected to
                // exit once its children do.
                foreach (var pid in EnumerateDescendantPids(process.Id))
                {
                    try
                    {
                        // kill returns 0 on success; a descendant that already exited returns -1
                        // and is skipped without an exception.
                        if (kill(pid, SIGTERM) == 0)
                        {
                            sent = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[Chat {ChatId}] Failed to SIGTERM Reasonix descendant {Pid}", _chatId, pid);
                    }
                }

                // With no signal delivered there is nothing to wait for, so the hard kill follows
                // at once.
                if (sent)
                {
                    using var graceCts = new CancellationTokenSource(GracefulExitTimeoutMs);
                    try
                    {
                        await process.WaitForExitAsync(graceCts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Grace period exhausted; fall through to the hard kill below.
                    }
                    // A cancelled wait leaves the process running, so HasExited decides whether
                    // the hard kill is still needed.
                    if (process.HasExited)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Chat {ChatId}] Graceful Reasonix stop failed, escalating to hard kill", _chatId);
            }
        }

        try
        {
            // The kill also runs on non-Linux platforms and whenever the graceful stage failed or
            // timed out.
            process.Kill(entireProcessTree: true);
            using var hardStopCts = new CancellationTokenSource(HardKillTimeoutMs);
            try
            {
                await process.WaitForExitAsync(hardStopCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Bounded: don't let a stuck process wedge the caller indefinitely.
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Hard kill of Reasonix process failed", _chatId);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    /// <summary>
    /// Enumerates the given root's descendant PIDs via /proc and returns them in BFS order.
    /// </summary>
    private static List<int> EnumerateDescendantPids(int rootPid)
    {
        var childrenByParent = new Dictionary<int, List<int>>();
        try
        {
            foreach (var procDir in Directory.EnumerateDirectories("/proc"))
            {
                var pidName = Path.GetFileName(procDir);
                if (!int.TryParse(pidName, out var pid))
                {
                    continue;
                }

                var ppid = ReadPpid(pid);
                // A zero parent means the stat could not be read or parsed, and the pid is left
                // out of the tree.
                if (ppid <= 0)
                {
                    continue;
                }
                if (!childrenByParent.TryGetValue(ppid, out var kids))
                {
                    childrenByParent[ppid] = kids = new List<int>();
                }
                kids.Add(pid);
            }
        }
        catch
        {
            // If /proc is unreadable, the caller falls through to the hard-kill backstop.
        }

        var results = new List<int>();
        var bfsQueue = new Queue<int>();
        // Only processes reachable from rootPid are kept; the rest of the /proc scan is discarded.
        if (childrenByParent.TryGetValue(rootPid, out var directChildren))
        {
            foreach (var child in directChildren)
            {
                bfsQueue.Enqueue(child);
            }
        }

        var visited = new HashSet<int>();
        while (bfsQueue.Count > 0)
        {
            var current = bfsQueue.Dequeue();
            // The visited set guards against a pid showing up twice from a /proc snapshot taken
            // mid-change.
            if (!visited.Add(current))
            {
                continue;
            }
            results.Add(current);
            if (childrenByParent.TryGetValue(current, out var childList))
            {
                foreach (var child in childList)
                {
                    bfsQueue.Enqueue(child);
                }
            }
        }

        return results;
    }

    private static int ReadPpid(int pid)
    {
        string stat;
        try
        {
            stat = File.ReadAllText($"/proc/{pid}/stat");
        }
        catch
        {
            return 0;
        }

        // The command name in /proc/<pid>/stat can contain spaces and parentheses, so parsing
        // starts after the last ')'.
        var closeParen = stat.LastIndexOf(')');
        if (closeParen < 0 || closeParen + 1 >= stat.Length)
        {
            return 0;
        }

        var fields = stat.Substring(closeParen + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // After the ')' the fields are state then parent pid, so index 1 is the parent; e.g. " S
        // 1234 ..." gives 1234.
        if (fields.Length <= 1 || !int.TryParse(fields[1], out var ppid))
        {
            return 0;
        }

        return ppid;
    }

    /// <summary>
    /// Recovers the run's session id when the <c>result</c> event was lost to a Stop or crash, then flushes the
    /// pending assistant text. The normal path captures the id from the result event in <see cref="ProcessResult"/>.
    /// </summary>
    protected override void OnTurnCompleted()
    {
        // Same recovery as StopAsync, for a run that ended without a result event and without a
        // Stop.
        if (string.IsNullOrEmpty(_currentSessionId))
        {
            var recovered = NewestTranscriptIdSince(_preRunTranscriptIds);
            if (!string.IsNullOrEmpty(recovered))
            {
                CaptureSessionId(recovered);
            }
        }

        // The flush runs after the recovery so the pending text is saved after the session id is
        // known.
        FlushAssistantText(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
    }

    protected override async Task ProcessOutputLineAsync(JsonElement root, string raw)
    {
        try
        {
            // The result event is handled before the stop check so the session id and final usage
            // are still recorded after a Stop.
            if (root.TryGetProperty("type", out var typeProp) && typeProp.GetString() == "result")
            {
                ProcessResult(root, raw);
                await Task.CompletedTask;
                return;
            }

            // After a Stop, further deltas and tool events are dropped so nothing appears under
            // the stop message.
            if (_stopRequested)
            {
                await Task.CompletedTask;
                return;
            }

            // Reasonix events other than result are told apart by "kind", not "type".
            if (!root.TryGetProperty("kind", out var kindProp))
            {
                _logger.LogDebug("[Chat {ChatId}] Reasonix event without kind: {Raw}", _chatId, raw);
                return;
            }

            switch (kindProp.GetString())
            {
                case "text":
                    AppendDelta(ReadText(root), isThinking: false);
                    break;
                case "reasoning":
                    AppendDelta(ReadReasoning(root), isThinking: true);
                    break;
                case "message":
                    ProcessMessageSnapshot(root);
                    break;
                case "tool_dispatch":
                    ProcessToolDispatch(root, raw);
                    break;
                case "tool_result":
                    ProcessToolResult(root, raw);
                    break;
                case "tool_progress":
                    // Partial tool output is not rendered.
                    _logger.LogDebug("[Chat {ChatId}] Reasonix tool_progress (ignored for V1): {Raw}", _chatId, raw);
                    break;
                case "usage":
                    AccumulateUsage(root);
                    break;
                case "notice":
                    ProcessNotice(root);
                    break;
                case "turn_done":
                    // The turn is finalized by the result event.
                    _logger.LogDebug("[Chat {ChatId}] Reasonix turn_done: {Raw}", _chatId, raw);
                    break;
                case "turn_started":
                case "turn_phase":
                case "stream_attempt":
                    _logger.LogDebug("[Chat {ChatId}] Reasonix {Kind}: {Raw}", _chatId, kindProp.GetString(), raw);
                    break;
                case "approval_request":
                    // Not expected with permissions bypassed; logged only.
                    _logger.LogDebug("[Chat {ChatId}] Reasonix approval_request (unexpected under --auto): {Raw}", _chatId, raw);
                    break;
                default:
                    _logger.LogDebug("[Chat {ChatId}] Unknown Reasonix event: {Raw}", _chatId, raw);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] Unhandled error in Reasonix ProcessOutputLineAsync: {Raw}", _chatId, raw);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Reasonix emits visible assistant text as `text` and DeepSeek reasoning as `reasoning`.
    /// </summary>
    private static string ReadText(JsonElement root)
    {
        return root.TryGetProperty("text", out var prop) ? prop.GetString() ?? "" : "";
    }

    private static string ReadReasoning(JsonElement root)
    {
        // A reasoning event may carry its text under "reasoning" or "text"; an empty "reasoning"
        // falls back to "text".
        if (root.TryGetProperty("reasoning", out var r) && !string.IsNullOrEmpty(r.GetString()))
        {
            return r.GetString()!;
        }

        return root.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
    }

    /// <summary>
    /// Appends a streamed chunk to the active assistant carrier's content or thinking.
    /// </summary>
    private void AppendDelta(string chunk, bool isThinking)
    {
        if (string.IsNullOrEmpty(chunk))
        {
            return;
        }

        // Deltas arriving while a stop is in progress are dropped so no carrier is opened after
        // the stop.
        if (_stopRequested)
        {
            return;
        }

        _stepContentStreamed = true;
        var message = EnsureAssistant();
        EnsureAssistantContent();
        if (isThinking)
        {
            _assistantContent!.Thinking = (_assistantContent.Thinking ?? "") + chunk;
        }
        else
        {
            _assistantContent!.Content += chunk;
        }

        // The content is reassigned so the message carries the updated content each time a delta
        // arrives.
        message.Content = _assistantContent;
    }

    /// <summary>
    /// Reasonix's <c>message</c> event dumps a step's accumulated text and reasoning in one piece. After a
    /// delta-streamed step the content is already carried, so the snapshot is skipped outright. A step that streamed
    /// no delta takes the snapshot whole-field, filling only fields the message doesn't carry yet.
    /// </summary>
    private void ProcessMessageSnapshot(JsonElement root)
    {
        // The flag is consumed here whether or not the snapshot is used, so it only ever covers
        // the step that just ended.
        var streamed = _stepContentStreamed;
        _stepContentStreamed = false;
        if (streamed)
        {
            return;
        }

        EnsureAssistant();
        EnsureAssistantContent();

        var text = root.TryGetProperty("text", out var textProp) ? textProp.GetString() : null;
        // Fields already filled are kept, so a snapshot never overwrites content the message
        // already carries.
        if (!string.IsNullOrEmpty(text) && string.IsNullOrEmpty(_assistantContent!.Content))
        {
            _assistantContent.Content = text;
        }

        var reasoning = root.TryGetProperty("reasoning", out var reasoningProp) ? reasoningProp.GetString() : null;
        if (!string.IsNullOrEmpty(reasoning) && string.IsNullOrEmpty(_assistantContent!.Thinking))
        {
            _assistantContent.Thinking = reasoning;
        }

        // Neither field present means the event carried nothing, so the carrier's content is left
        // as it was.
        if (text == null && reasoning == null)
        {
            return;
        }

        _currentAssistant!.Content = _assistantContent;
    }

    private void ProcessToolDispatch(JsonElement root, string raw)
    {
        if (!root.TryGetProperty("tool", out var tool) || tool.ValueKind != JsonValueKind.Object)
        {
            _logger.LogDebug("[Chat {ChatId}] Reasonix tool_dispatch without tool object: {Raw}", _chatId, raw);
            return;
        }

        // Partial announces carry partial:true and an incomplete args string, so skip them; the complete
        // dispatch follows with the same id.
        if (tool.TryGetProperty("partial", out var partial) && partial.ValueKind == JsonValueKind.True)
        {
            _logger.LogDebug("[Chat {ChatId}] Reasonix tool_dispatch partial announce skipped: {Raw}", _chatId, raw);
            return;
        }

        // The same call can be announced more than once; a repeat carries no new arguments and `AskUserQuestion`
        // stops the process, so only the first dispatch per call id is handled.
        var toolId = tool.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";
        // Calls with no id are never deduplicated; each such dispatch is handled as a new call.
        if (toolId.Length > 0 && !_dispatchedToolIds.Add(toolId))
        {
            _logger.LogDebug("[Chat {ChatId}] Reasonix tool_dispatch re-announce of {Tool} skipped: {Raw}", _chatId, toolId, raw);
            return;
        }

        // Close the text carrier leading into this tool call so the tool card stands alone.
        FlushAssistantText(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
        // The new segment starts at the dispatch, so the next carrier's processing time excludes
        // the text before the tool call.
        _segmentStartTime = DateTime.UtcNow;

        var name = tool.TryGetProperty("name", out var nv) ? nv.GetString() ?? "" : "";
        var callId = tool.TryGetProperty("id", out var iv) ? iv.GetString() ?? "" : "";
        var argsString = tool.TryGetProperty("args", out var av) ? av.GetString() : null;

        // Args is a JSON-encoded string inside the JSON line; unparseable args are kept raw.
        Dictionary<string, object?> input;
        try
        {
            input = string.IsNullOrEmpty(argsString)
                ? new Dictionary<string, object?>()
                : JsonSerializer.Deserialize<Dictionary<string, object?>>(argsString) ?? new Dictionary<string, object?>();
        }
        catch (JsonException)
        {
            // A non-object or malformed args string lands here and is kept under "_raw" so the
            // tool card still shows what was sent.
            input = new Dictionary<string, object?> { ["_raw"] = argsString ?? "" };
        }

        var isAsk = ToolCanonicalizer.NormalizeName(name) == "AskUserQuestion";

        var dispatchMessage = NewAssistant("toolUse", raw);
        dispatchMessage.Content = new ToolUseContent
        {
            Name = name,
            ToolUseId = callId,
            Input = input
        };
        if (isAsk)
        {
            // The process is stopped before a result event can capture the session id, so recover it here -
            // otherwise the toolResult the answer attaches to stays unlinked.
            RecoverSessionIdIfNeeded();
            // Stamped after recovery, since NewAssistant captured CurrentSessionId before the id
            // was known.
            dispatchMessage.SessionId = CurrentSessionId;
        }
        SaveMessage(dispatchMessage);
        RaiseMessage(dispatchMessage);

        if (isAsk)
        {
            _logger.LogInformation("AskUserQuestion dispatched for chat {ChatId}, stopping so the user can answer", _chatId);
            // Not awaited: the stop waits up to the grace and kill timeouts and would otherwise
            // stall the output loop that is delivering this line.
            _ = StopAsync(addStopErrorMessage: false);
        }
    }

    // Backstop for the AskUserQuestion path: see ProcessToolDispatch. Null-gated so a normally captured id is untouched.
    private void RecoverSessionIdIfNeeded()
    {
        if (!string.IsNullOrEmpty(_currentSessionId))
        {
            return;
        }

        var recovered = NewestTranscriptIdSince(_preRunTranscriptIds);
        if (!string.IsNullOrEmpty(recovered))
        {
            CaptureSessionId(recovered);
        }
    }

    private void ProcessToolResult(JsonElement root, string raw)
    {
        if (!root.TryGetProperty("tool", out var tool) || tool.ValueKind != JsonValueKind.Object)
        {
            _logger.LogDebug("[Chat {ChatId}] Reasonix tool_result without tool object: {Raw}", _chatId, raw);
            return;
        }

        var name = tool.TryGetProperty("name", out var nv) ? nv.GetString() ?? "" : "";
        var callId = tool.TryGetProperty("id", out var iv) ? iv.GetString() ?? "" : "";
        var errMsg = tool.TryGetProperty("err", out var ev) ? ev.GetString() : null;
        var output = tool.TryGetProperty("output", out var ov) ? ov.GetString() ?? "" : "";

        var isError = !string.IsNullOrEmpty(errMsg);

        // An `update_goal` call that changed no goal state is not shown as a tool error.
        if (name == "update_goal" && isError && errMsg!.Contains("no goal state was changed"))
        {
            isError = false;
        }

        // The full body is passed on; the error text takes precedence over the output.
        EmitToolResult(callId, name, !string.IsNullOrEmpty(errMsg) ? errMsg : output, isError, raw);
    }

    /// <summary>
    /// Saves and raises a toolResult message.
    /// </summary>
    private void EmitToolResult(string callId, string name, string content, bool isError, string raw)
    {
        var message = NewAssistant("toolResult", raw);
        message.Content = new ToolResultContent
        {
            Content = content,
            IsError = isError,
            ToolUseId = callId,
            ToolName = name
        };
        SaveMessage(message);
        RaiseMessage(message);
    }

    /// <summary>
    /// Reasonix's stream-json `usage` events are per model call and carry their counts nested under `usage`.
    /// Each event is attached to the last assistant carrier.
    /// </summary>
    private void AccumulateUsage(JsonElement root)
    {
        JsonElement usage;
        if (!root.TryGetProperty("usage", out usage) || usage.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        _usageEventsSeen++;
        var hit = ReadInt(usage, "cacheHitTokens");
        var miss = ReadInt(usage, "cacheMissTokens");
        var output = ReadInt(usage, "completionTokens");
        // Cache hits are reported as cache reads, so only misses count as input; e.g. 800 hits and
        // 200 misses give 200 input and 800 cache-read tokens.
        var input = miss; // cache misses are the non-cached input
        var cacheRead = hit;
        // The per-call usage shape has no cache-write count, so it is always zero on this path.
        long cacheWrite = 0;
        double cost = usage.TryGetProperty("cost", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : 0;

        AttachUsageToCarrier(input, output, cacheRead, cacheWrite, cost);
    }

    private void ProcessResult(JsonElement root, string raw)
    {
        _resultProcessed = true;

        // Always captured, even when the run stopped - the id anchors the next
        // message's resume of the same session file.
        CaptureSessionId(root.TryGetProperty("session_id", out var s) ? s.GetString() : null);

        // Use the result's own usage and total_cost only when no per-call usage event arrived.
        if (_usageEventsSeen == 0)
        {
            long input = 0;
            long output = 0;
            long cacheRead = 0;
            long cacheWrite = 0;
            double cost = 0;
            if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
            {
                input = ReadInt(u, "input_tokens");
                output = ReadInt(u, "output_tokens");
                cacheRead = ReadInt(u, "cache_read_input_tokens");
                cacheWrite = ReadInt(u, "cache_creation_input_tokens");
            }
            if (root.TryGetProperty("total_cost", out var tc) && tc.ValueKind == JsonValueKind.Number)
            {
                cost = tc.GetDouble();
            }

            AttachUsageToCarrier(input, output, cacheRead, cacheWrite, cost);
        }

        var isError = root.TryGetProperty("is_error", out var ie) && ie.ValueKind == JsonValueKind.True;
        var subtype = root.TryGetProperty("subtype", out var st) ? st.GetString() : null;

        var displayStatus = root.TryGetProperty("display_status", out var dsObj) ? dsObj.GetString() : null;
        string? costQuoteIncompleteReason = null;
        if (root.TryGetProperty("cost_quote", out var cq) && cq.ValueKind == JsonValueKind.Object
            && cq.TryGetProperty("incompleteReason", out var irObj))
        {
            costQuoteIncompleteReason = irObj.GetString();
        }
        // Either marker alone counts as pricing-only, so a run flagged as an error for missing
        // pricing is not shown as failed.
        var pricingOnlyUnavailable = displayStatus == "unavailable" || costQuoteIncompleteReason == "no_price";

        // A stopped run already shows the stop message; a result-level error is not added on top
        // of it.
        if (!_stopRequested)
        {
            if (isError || subtype == "error_during_execution")
            {
                var executionError = root.TryGetProperty("result", out var er) ? er.GetString() : null;

                // An execution error whose only problem is a missing price is treated as success: the model's
                // answer is in `result`, and it is shown when no output was streamed.
                if (pricingOnlyUnavailable)
                {
                    _logger.LogDebug("[Chat {ChatId}] Reasonix reported error_during_execution but the only incomplete field is pricing ({Reason}); treating as successful", _chatId, costQuoteIncompleteReason ?? displayStatus);
                    // The rescued answer is shown only when nothing was streamed, so a streamed
                    // answer is never duplicated.
                    if (_lastAssistantOutput == null && !string.IsNullOrEmpty(executionError))
                    {
                        var rescuedOut = NewAssistant("output", raw);
                        rescuedOut.Content = new AssistantMessageContent { Content = executionError };
                        SaveMessage(rescuedOut);
                        RaiseMessage(rescuedOut);
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(executionError))
                    {
                        executionError = "Reasonix reported an execution error";
                    }

                    _logger.LogError("[Chat {ChatId}] Reasonix run error: {Error}", _chatId, executionError);

                    var errorMessage = NewAssistant("error", raw);
                    errorMessage.Content = new ErrorContent { Message = executionError };
                    SaveMessage(errorMessage);
                    RaiseMessage(errorMessage);
                }
            }
        }

        // Processing ends here on the normal path; a lost result leaves it to StopAsync or the
        // base turn completion.
        SetProcessing(false);
    }

    private void AttachUsageToCarrier(long inputT, long outputT, long cacheR, long cacheW, double cost)
    {
        // Usage always goes to the last output carrier, even if a tool card was emitted after it;
        // with no carrier yet the usage is dropped.
        var message = _lastAssistantOutput;
        if (message == null)
        {
            _logger.LogDebug("[Chat {ChatId}] Reasonix usage arrived with no assistant carrier", _chatId);
            return;
        }

        // Counts above int.MaxValue wrap when cast; the stored columns are int.
        message.InputTokens = (int)inputT;
        message.OutputTokens = (int)outputT;
        message.CacheReadTokens = (int)cacheR;
        message.CacheWriteTokens = (int)cacheW;
        message.Cost = cost;

        // Only the first usage attach sets the duration; later per-call usage events on the same
        // carrier keep it, so it measures from segment start to the first usage report.
        if (message.ProcessingTimeMs == 0 && _segmentStartTime != default)
        {
            message.ProcessingTimeMs = (int)(DateTime.UtcNow - _segmentStartTime).TotalMilliseconds;
        }

        var adapterTokenUsage = new UsageInfoContent
        {
            InputTokens = (int)inputT,
            OutputTokens = (int)outputT,
            CacheWriteTokens = (int)cacheW,
            CacheReadTokens = (int)cacheR
        };

        if (message.Content is AssistantMessageContent content)
        {
            content.Usage = adapterTokenUsage;
            message.Content = content;
        }

        _chatService.UpdateMessageTokens(message, _chatId);
        _chatService.UpdateMessage(message);

        // Clearing the carrier after usage means the next text or reasoning delta opens a new
        // output message, so each model call gets its own carrier with its own token counts.
        _currentAssistant = null;
        _assistantContent = null;
        // Reset so the next step's message snapshot is judged on its own deltas, not on the step
        // whose usage was just attached.
        _stepContentStreamed = false;

        _logger.LogInformation("[Chat {ChatId}] Reasonix turn: {In}in +{Out}out tokens, cache {CR}r/{CW}w, cost {Cost}",
            _chatId, inputT, outputT, cacheR, cacheW, cost);
    }

    private void ProcessNotice(JsonElement root)
    {
        var level = root.TryGetProperty("level", out var l) ? l.GetString() : null;
        var text = root.TryGetProperty("text", out var t) ? t.GetString() : null;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (level == "warn")
        {
            _logger.LogWarning("[Chat {ChatId}] Reasonix notice: {Notice}", _chatId, text);
        }
        else
        {
            _logger.LogInformation("[Chat {ChatId}] Reasonix notice: {Notice}", _chatId, text);
        }
    }

    /// <summary>
    /// Records Reasonix's own session id (so the next message's resume can use it), raises the change and persists
    /// it for the chat. An empty or unchanged id is ignored.
    /// </summary>
    private void CaptureSessionId(string? id)
    {
        // Ignoring an unchanged id avoids a repeat raise and database write when recovery and the
        // result event report the same id.
        if (string.IsNullOrEmpty(id) || _currentSessionId == id)
        {
            return;
        }

        _currentSessionId = id;
        RaiseSessionIdChanged();

        // Persisting is skipped for a non-positive chat id; the id is still held in memory for
        // this backend.
        if (_chatId > 0)
        {
            try
            {
                _chatService.UpdateChatSessionId(_chatId, id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Chat {ChatId}] Failed to persist Reasonix session id {SessionId}", _chatId, id);
            }
        }
    }

    private static long ReadInt(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
    }

    private ChatMessage EnsureAssistant()
    {
        if (_currentAssistant != null)
        {
            return _currentAssistant;
        }

        var message = NewAssistant("output", "");
        _currentAssistant = message;
        EnsureAssistantContent();
        message.Content = _assistantContent;
        // The carrier is saved as soon as it is created so streamed deltas update an existing row.
        SaveMessage(message);
        RaiseMessage(message);
        // This becomes the target of the next usage attach and of the pricing-only rescue check.
        _lastAssistantOutput = message;
        return message;
    }

    private void EnsureAssistantContent()
    {
        _assistantContent ??= new AssistantMessageContent();
    }

    private ChatMessage NewAssistant(string messageType, string raw)
    {
        return new ChatMessage
        {
            ChatId = _chatId,
            Role = "assistant",
            MessageType = messageType,
            SessionId = CurrentSessionId,
            Raw = raw,
            CreatedAt = DateTime.UtcNow
        };
    }

    private Dictionary<string, string> ResolveChatVariables()
    {
        var chat = _chatService.GetChatById(_chatId);
        var selectedModel = chat?.Model;
        if (string.IsNullOrEmpty(selectedModel))
        {
            // The setting is read synchronously because this is called from synchronous setup such
            // as ConfigureEnvironment.
            selectedModel = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString();
        }
        // With no chat model and no setting, the "default" model's variables are used.
        selectedModel ??= "default";
        return _modelService.ResolveVariables(selectedModel);
    }

    public static readonly BackendInstallInfo Install = new BackendInstallInfo
    {
        BackendType = "reasonix",
        DisplayName = "Reasonix",
        NpmPackage = "reasonix",
        Version = "",
        VersionEnvVar = "REASONIX_VERSION",
        ExecutableName = "reasonix",
        PathEnvOverride = "REASONIX_PATH",
        ManualHint = "Install Reasonix: npm install -g reasonix (or: brew install esengine/reasonix/reasonix)"
    };

    /// <summary>
    /// Skill-memory file written into the chat home.
    /// </summary>
    private const string SkillMemoryFileName = "REASONIX.md";

    const string ResponsesSuffix = "/responses";
    const string ChatCompletionsSuffix = "/chat/completions";
    const string MessagesSuffix = "/v1/messages";
    const string MetaSuffix = ".jsonl.meta";
    const string JsonlSuffix = ".jsonl";
    const string EventsJsonlSuffix = ".events.jsonl";

    private const int GracefulExitTimeoutMs = 5000;
    private const int HardKillTimeoutMs = 2000;
    private const int SIGTERM = 15;

    /// <summary>
    /// The write protocol appended to the prompt that follows <c>--</c> in the CLI argv.
    /// </summary>
    private const string WriteProtocolInstructions =
        "Reasonix write protocol: before your FIRST file write/edit/move/delete of this task (including bash commands that modify files, "
        + "e.g. sed/tee/redirects), call todo_write with a non-empty flat todo list whose final item states how you will verify the result. "
        + "The host rejects writes until that todo exists. If a write is blocked with \"establish a concrete todo and acceptance criteria\", "
        + "immediately call todo_write and retry the same write. todo_write resends the COMPLETE list and the host enforces a serial task list, "
        + "so: preserve the existing completed items exactly (never dropped, duplicated, reordered, or inserted before), keep exactly one "
        + "item in_progress overall (an in_progress item cannot be removed, replaced, or moved back to pending - mark it completed instead), "
        + "append this task's new items as pending after it with exactly one in_progress, mark items completed as you finish them, and do "
        + "not mark all items completed until the whole task is done.";

    private static string AppendWriteProtocol(string prompt)
    {
        return prompt + "\n\n" + WriteProtocolInstructions;
    }

    /// <summary>
    /// Per-call ids this run has already dispatched. A re-announced tool call would otherwise
    /// re-run AskUserQuestion's stop-after-ask teardown.
    /// </summary>
    private HashSet<string> _dispatchedToolIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Transcript ids present before this run started, so a run that loses its <c>result</c> event can be backfilled.
    /// </summary>
    private HashSet<string> _preRunTranscriptIds = new(StringComparer.Ordinal);
}
}
