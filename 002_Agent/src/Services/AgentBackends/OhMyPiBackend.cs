/*
 * Adapts the inherited RPC backend to the omp CLI by overriding the hooks the base class calls:
 * executable lookup, launch arguments, model pattern composition, session directory location and a
 * post-launch command. Binary resolution is shared by the static presence check and
 * GetExecutablePath, so both read the same OMP_PATH override and candidate list. The thinking
 * level is not part of the model pattern; it is sent as an RPC command once the process has
 * started.
 */
using Agent.Services.Proxy;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Services.AgentBackends;

/// <summary>
/// Backend that delegates to the omp (Oh My pi) CLI. Reuses the PiBackend RPC protocol with
/// omp-specific defaults: --model, --yolo, and thinking level support.
/// </summary>
public class OhMyPiBackend : PiBackend
{
    /// <summary>
    /// Install coordinates for the omp backend. There is no pinned version; the requested version is
    /// read from <see cref="BackendInstallInfo.VersionEnvVar"/> (OMP_VERSION) when set.
    /// </summary>
    public static readonly BackendInstallInfo Install = new()
    {
        BackendType = "oh-my-pi",
        DisplayName = "Oh My Pi",
        NpmPackage = "@oh-my-pi/pi-coding-agent",
        Version = "",
        VersionEnvVar = "OMP_VERSION",
        ExecutableName = "omp",
        PathEnvOverride = "OMP_PATH",
        ManualHint = "Install Oh My Pi: curl -fsSL https://omp.sh/install | sh",
    };

    private const string DefaultModel = "deepseek/deepseek-v4-flash";

    public OhMyPiBackend(int chatId,
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        Microsoft.Extensions.Logging.ILogger logger,
        IServiceScopeFactory scopeFactory,
        ModelService modelService,
        IProxyPortProvider? proxyPortProvider = null)
        : base(chatId, settingsService, chatService, workspaceService, logger, scopeFactory, modelService, proxyPortProvider)
    {
    }

    public static bool IsBinaryPresent() => TryResolvePath(out _);

    private static bool TryResolvePath(out string? path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Passes the OMP_PATH value to the locator along with three candidates: the bare omp name
        // and omp in two per-user bin folders under the home directory.
        return BackendBinaryLocator.TryFind(
            Environment.GetEnvironmentVariable("OMP_PATH"),
            new[]
            {
                BackendBinaryLocator.OsExecutableName("omp"),
                BackendBinaryLocator.OsExecutableName(Path.Combine(home, ".local", "bin", "omp")),
                BackendBinaryLocator.OsExecutableName(Path.Combine(home, ".bun", "bin", "omp")),
            },
            out path);
    }

    protected override string GetExecutablePath()
    {
        if (TryResolvePath(out var path))
        {
            return path!;
        }

        // Throws rather than returning null so that launch fails with install guidance built from
        // the overridable display name, hint and variable name.
        throw new FileNotFoundException(
            $"{BinaryDisplayName} CLI not found in PATH. Install it: {InstallHint}. " +
            $"You can also set {PathEnvVarName} to the binary.");
    }

    protected override string ProviderFallbackEnvVar => "OMP_PROVIDER";

    protected override string DefaultModelPattern => DefaultModel;

    /// <summary>
    /// Thinking is ignored here. For example, provider "deepseek" and model "deepseek-v4-flash"
    /// give "deepseek/deepseek-v4-flash", which has the same form as DefaultModel.
    /// </summary>
    protected override string ComposeModelPattern(string provider, string modelId, string thinking)
    {
        return $"{provider}/{modelId}";
    }

    protected override string GetSessionDirectoryRoot()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".omp", "agent", "sessions");
    }

    protected override bool SessionFilesAreBucketedByCwd => true;

    protected override string BinaryDisplayName => "Oh My Pi";

    protected override string InstallHint =>
        "npm install -g @oh-my-pi/pi-coding-agent (or curl -fsSL https://omp.sh/install | sh)";

    protected override string PathEnvVarName => "OMP_PATH";

    protected override string[] BuildCommandArgs(string? sessionId, string model, string workingDirectory)
    {
        // RPC mode and --yolo are always passed. The model and session flags are added only when
        // their values are non-empty, so an empty session id starts omp without --session.
        var args = new List<string>
        {
            "--mode", "rpc",
            "--yolo",
        };

        if (!string.IsNullOrEmpty(model))
        {
            args.Add("--model");
            args.Add(model);
        }

        if (!string.IsNullOrEmpty(sessionId))
        {
            args.Add("--session");
            args.Add(sessionId);
        }

        // Skill instruction arguments go after the model and session flags.
        AppendSkillInstructionArgs(args);

        return args.ToArray();
    }

    /// <summary>
    /// Sends set_thinking_level after process launch.
    /// </summary>
    protected override async Task OnProcessStartedAsync(string? provider, string modelId, string thinking)
    {
        // ComposeModelPattern drops the thinking value, so this command is the only place in this
        // class where it reaches omp. It needs the running process because it is sent over the RPC
        // channel.
        await SendCommandAsync(new { type = "set_thinking_level", level = thinking });
    }
}
