using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Managed runtime under <c>~/.dsh/agent-runtime/</c>: package.json, cordis.yml, npm install.
/// </summary>
public static class DeepSeekHarnessRuntimeProvisioner
{
    private const string BinName = "dsh-jsonrpc-agent";
    private const string MarkerFileName = ".install-marker";
    private const string RequiredNodeRange = "^22.19.0 || >=24.0.0";
    private static readonly SemaphoreSlim InstallGate = new(1, 1);
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    public static string RuntimeDir => DshHome.RuntimeDir;

    public static string ConfigPath => Path.Combine(RuntimeDir, "cordis.yml");

    /// <summary>
    /// The runtime counts as present when the provisioning marker (which also records the
    /// env-passthrough formula version) matches and the dsh bin shim exists.
    /// </summary>
    public static bool IsRuntimePresent()
    {
        try
        {
            string markerPath = Path.Combine(RuntimeDir, MarkerFileName);
            if (!File.Exists(markerPath)
                || File.ReadAllText(markerPath).Trim() != MarkerContent(envPassthrough: true))
            {
                return false;
            }

            return File.Exists(BinShimPath());
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Pins package.json + cordis.yml and runs npm install in the managed runtime directory, at most
    /// once per process: the marker is written only after install and env-passthrough succeed, so a
    /// failed install (or passthrough) is simply re-run by the next caller.
    /// </summary>
    public static async Task<(bool Success, string? ErrorMessage)> EnsureInstalledAsync(
        BackendInstaller installer, Action<string>? onOutput, CancellationToken ct = default)
    {
        Action<string> output = onOutput ?? (_ => { });

        (bool nodeOk, string? nodeError) = await CheckNodeVersionAsync(installer, output, ct);
        if (!nodeOk)
        {
            return (false, nodeError);
        }

        if (IsRuntimePresent())
        {
            return (true, null);
        }

        await InstallGate.WaitAsync(ct);
        try
        {
            if (IsRuntimePresent())
            {
                return (true, null);
            }

            Directory.CreateDirectory(RuntimeDir);
            output($"Provisioning the DeepSeek Harness runtime in {RuntimeDir} (version {DeepSeekHarnessPackageManifest.ResolvedVersion})");

            WriteRuntimeFiles(output);

            (bool ok, string? error) = await installer.RunNpmAsync(RuntimeDir, ["install"],
                output, ct);
            if (!ok)
            {
                return (false, $"Failed to install the DeepSeek Harness runtime: {error}");
            }

            // Re-apply the env-passthrough patch after install and record in the marker whether it ran.
            bool envPassthrough = DshEnvPassthrough.Apply(RuntimeDir, output);
            await File.WriteAllTextAsync(Path.Combine(RuntimeDir, MarkerFileName),
                MarkerContent(envPassthrough), ct);

            output($"DeepSeek Harness runtime {DeepSeekHarnessPackageManifest.ResolvedVersion} installed");
            return (true, null);
        }
        finally
        {
            InstallGate.Release();
        }
    }

    /// <summary>
    /// A non-empty <c>DSH_AGENT_PATH</c> setting wins over the provisioned bin; otherwise the package's
    /// declared bin JS entry is preferred, falling back to the node_modules/.bin shim.
    /// </summary>
    public static string ResolveBinPath()
    {
        string? configured = DshHome.ReadEnv("DSH_AGENT_PATH");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        if (TryReadPackageBinEntry(out string jsEntry))
        {
            return jsEntry;
        }

        return BinShimPath();
    }

    public static (string File, string[] Arguments) ResolveBinLaunch()
    {
        return ResolveBinLaunch(ResolveBinPath());
    }

    /// <summary>
    /// Turns a resolved bin path into something the OS can run: a <c>node …</c> command is split into
    /// node plus its script, and a bare .js entry is launched through node explicitly.
    /// </summary>
    public static (string File, string[] Arguments) ResolveBinLaunch(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return ("node", []);
        }

        target = target.Trim();
        if (target.StartsWith("node ", StringComparison.OrdinalIgnoreCase))
        {
            return ("node", [target["node ".Length..].Trim()]);
        }

        if (target.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
        {
            return ("node", [target]);
        }

        return (target, []);
    }

    /// <summary>
    /// Node is a hard prerequisite for the dsh runtime. Returns (true, null) only if <c>node</c> is on
    /// PATH and <c>node --version</c> reports a release in <c>^22.19.0 || >=24.0.0</c>. The last
    /// non-empty output line is taken, since version-manager wrappers may print extra lines first.
    /// </summary>
    public static async Task<(bool Success, string? ErrorMessage)> CheckNodeVersionAsync(
        BackendInstaller installer, Action<string>? onOutput, CancellationToken ct = default)
    {
        const string toolName = "node";
        string nodeBin = OperatingSystem.IsWindows() ? toolName + ".exe" : toolName;
        if (!BackendBinaryLocator.TryFind(overrideValue: null, nodeBin, out string nodePath))
        {
            string notFound = $"Node.js is required for the DeepSeek Harness backend ({RequiredNodeRange}) but was not found on PATH. Install Node.js first.";
            onOutput?.Invoke(notFound);
            return (false, notFound);
        }

        string versionLine = "";
        (bool versionOk, string? error) = await installer.RunAsync(nodePath, ["--version"],
            null, toolName,
            line =>
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    versionLine = line;
                }
            },
            ct);

        string version = versionLine.Trim().TrimStart('v', 'V');
        if (!versionOk || !IsCompatibleNodeVersion(version))
        {
            string which = string.IsNullOrEmpty(version) ? "an unknown version" : "version " + version;
            string message = $"DeepSeek Harness requires Node.js {RequiredNodeRange}, but Node {which} was found" +
                             (versionOk ? "" : " (" + error + ")") + ". Install a compatible Node.js version.";
            onOutput?.Invoke(message);
            return (false, message);
        }

        return (true, null);
    }

    private static string MarkerContent(bool envPassthrough)
        => DeepSeekHarnessPackageManifest.ResolvedVersion + (envPassthrough ? "+env-passthrough-1" : "");

    private static string BinShimPath()
        => Path.Combine(RuntimeDir, "node_modules", ".bin",
            OperatingSystem.IsWindows() ? BinName + ".cmd" : BinName);

    private static void WriteRuntimeFiles(Action<string> onOutput)
    {
        JsonObject deps = new();
        foreach (KeyValuePair<string, string> kv in DeepSeekHarnessPackageManifest.Dependencies().OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            deps[kv.Key] = kv.Value;
        }

        JsonObject package = new()
        {
            ["name"] = "agent-dsh-runtime",
            ["private"] = true,
            ["version"] = "1.0.0",
            ["description"] = "Managed dsh runtime provisioned by the Agent server. Do not edit: regenerated whenever the pinned DSH_RUNTIME_VERSION changes.",
            ["dependencies"] = deps,
        };

        WriteIfChanged(Path.Combine(RuntimeDir, "package.json"), package.ToJsonString(IndentedJson), onOutput);
        WriteIfChanged(ConfigPath, CordisConfigTemplate, onOutput);
    }

    private static void WriteIfChanged(string path, string content, Action<string> onOutput)
    {
        if (path is null) throw new ArgumentNullException(nameof(path));
        try
        {
            if (File.Exists(path) && File.ReadAllText(path) == content)
            {
                return;
            }
            File.WriteAllText(path, content);
            onOutput($"Wrote {path}");
        }
        catch (Exception ex)
        {
            onOutput($"Failed to write {path}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Reads the installed <c>@deepseek-ai/dsh-sdk-jsonrpc-demo</c> package's declared <c>bin</c> JS
    /// entry out of the managed runtime's node_modules, as an absolute path. Returns false (caller
    /// falls back to the shim) if the package isn't installed or declares no usable bin JS entry.
    /// </summary>
    private static bool TryReadPackageBinEntry(out string jsEntry)
    {
        jsEntry = "";
        try
        {
            string packageRoot = Path.Combine(RuntimeDir, "node_modules",
                "@deepseek-ai/dsh-sdk-jsonrpc-demo");
            string packageJson = Path.Combine(packageRoot, "package.json");
            if (!File.Exists(packageJson))
            {
                return false;
            }

            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(packageJson));
            if (!doc.RootElement.TryGetProperty("bin", out JsonElement bin))
            {
                return false;
            }

            string? rel = bin.ValueKind == JsonValueKind.String
                ? bin.GetString()
                : (bin.TryGetProperty(BinName, out JsonElement named) ? named.GetString() : null);
            if (string.IsNullOrWhiteSpace(rel))
            {
                return false;
            }

            string resolved = Path.GetFullPath(Path.Combine(packageRoot, rel));
            if (!resolved.EndsWith(".js", StringComparison.OrdinalIgnoreCase) || !File.Exists(resolved))
            {
                return false;
            }

            jsEntry = resolved;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsCompatibleNodeVersion(string version)
    {
        string[] parts = version.Split('.');
        if (parts.Length < 2)
        {
            return false;
        }

        return int.TryParse(parts[0], out int major)
            && int.TryParse(parts[1], out int minor)
            && ((major == 22 && minor >= 19) || major >= 24);
    }

    /// <summary>
    /// Pinned cordis.yml for the unattended coding-agent deployment. The model is not pinned here:
    /// it arrives per session over JSON-RPC.
    /// </summary>
    private const string CordisConfigTemplate = """
# cordis.yml for the Agent-managed dsh SDK runtime (backend type: deepseek-harness).
#
# Adapted from upstream examples/jsonrpc-agent/cordis.yml ("Unattended coding-agent deployment
# for the bundled dsh-jsonrpc-agent runtime", v0.1.1-rc.2) with these local changes:
#   - llm-deepseek: apiKeyEnv pinned to DEEPSEEK_API_KEY, model list driven by DSH_MODEL,
#     long streamIdleTimeoutMs (unattended turns can think for a long time)
#   - sandbox + sandbox-policy danger-full-access (matches the product's bypassed-permissions
#     posture, like --dangerously-skip-permissions on the Claude backend)
#   - approval policy never (no interactive approver exists on the SDK wire)
#   - dsh-tool-fs-search added (glob/grep; a coding agent without them is crippled)
#   - all deployment knobs env-driven: DSH_CWD, DSH_SESSION_ROOT, DSH_MODEL, DSH_SYSTEM_PROMPT
#
# stdout is reserved for JSON-RPC; there MUST be no console logger or terminal UI row here.
# The Server generates this file into the managed runtime directory (~/.dsh/agent-runtime/) at
# install time; plugin packages referenced below must be present in that directory's
# package.json (the dsh-jsonrpc-agent bin resolves bare plugin names from the config project).

- id: sdk-jsonrpc-server
  name: '@deepseek-ai/dsh-sdk-jsonrpc-server'
  config:
    maxTokensAsSuccess: true

# The DeepSeek adapter. reasoningEffort is high, not the shipped max — proxies commonly reject
# max (zen answers 400 invalid request parameters), while high keeps full thinking.
# Unlisted models inherit the adapter default maxTokens (256000), which exceeds the 131072 cap
# many proxies enforce, so every model used through a proxy must be listed with explicit limits.
# The model arrives per session over JSON-RPC, so it is not pinned here.
- id: llm-deepseek
  name: '@deepseek-ai/dsh-llm-deepseek'
  config:
    apiKeyEnv: DEEPSEEK_API_KEY
    streamIdleTimeoutMs: 172800000
    thinking: enabled
    reasoningEffort: high
    models:
      - id: deepseek-v4-flash
      - id: deepseek-v4-pro
      - id: deepseek-v4-flash-vision-exp
        inputModalities: [text, image]
      - id: mimo-v2.5
        maxTokens: 131072
        contextWindow: 1000000

# Unattended posture: full access, no interactive approval (product default is bypassed
# permissions). DSH_PERMISSION_MODE lets a deployment tighten to workspace-write if ever needed.
- id: sandbox
  name: '@deepseek-ai/dsh-sandbox-local'

- id: sandbox-policy
  name: '@deepseek-ai/dsh-sandbox-policy'
  config:
    mode: !!js "process.env.DSH_PERMISSION_MODE ?? 'danger-full-access'"
    workspaceRoot: !!js process.env.DSH_CWD ?? process.cwd()

- id: approval
  name: '@deepseek-ai/dsh-user-approval'
  config:
    policy: !!js "(process.env.DSH_PERMISSION_MODE ?? 'danger-full-access') === 'danger-full-access' ? 'never' : 'ask'"

# Managed child-process groups for the bash executor (spawn/kill/output plumbing).
- id: subprocess
  name: '@deepseek-ai/dsh-subprocess-local'

- id: bash
  name: '@deepseek-ai/dsh-bash-local'
  config:
    cwd: !!js process.env.DSH_CWD ?? process.cwd()
    timeoutMs: 60000

- id: agent-spine
  name: '@deepseek-ai/dsh-agent-spine-demo'
  config:
    persona: !!js process.env.DSH_SYSTEM_PROMPT ?? 'You are a coding agent.'
    workspaceContext: false
    skills:
      enabled: false
    toolBash:
      enableRunInBackground: false
    toolJobs: false

- id: sessions
  name: '@deepseek-ai/dsh-session-persistence-jsonl'
  config:
    root: !!js process.env.DSH_SESSION_ROOT ?? './.sessions'
    compression: !!js "process.env.DSH_SNAPSHOT === undefined ? 'zstd' : 'none'"

- id: session-checkpoints
  name: '@deepseek-ai/dsh-session-checkpoint-policy'

- id: subagent
  name: '@deepseek-ai/dsh-subagent'

- id: subagent-spawn-in-process
  name: '@deepseek-ai/dsh-subagent-spawn-in-process'
  config:
    providerName: spawn

- id: tool-subagent
  name: '@deepseek-ai/dsh-tool-subagent'
  config:
    provider: spawn
    toolName: subagent
    enableRunInBackground: false

- id: tool-todo
  name: '@deepseek-ai/dsh-tool-todo'
  config:
    allowParallelInProgress: true

- id: fs-local
  name: '@deepseek-ai/dsh-fs-local'
  config:
    cwd: !!js process.env.DSH_CWD ?? process.cwd()

- id: fs-observation-policy
  name: '@deepseek-ai/dsh-fs-observation-policy'

- id: tool-fs
  name: '@deepseek-ai/dsh-tool-fs'

# sampleOverCapGlobResults is required with no fallback (the deployment picks the over-cap
# glob ordering contract); false keeps the modification-time-ordered head, the deterministic choice.
- id: tool-fs-search
  name: '@deepseek-ai/dsh-tool-fs-search'
  config:
    sampleOverCapGlobResults: false

- id: token-meter
  name: '@deepseek-ai/dsh-token-meter'

- id: compaction-basic
  name: '@deepseek-ai/dsh-compaction-basic'
  config:
    thresholdRatio: 0.8
    retainRatio: 0.16
    maxTokens: 8192
    compactionRetries: 1

""";
}
