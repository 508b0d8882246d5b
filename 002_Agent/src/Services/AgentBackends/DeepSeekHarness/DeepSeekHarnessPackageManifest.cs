/*
 * Fixes the npm package names of the harness runtime and the one version string that every one of
 * them is pinned to. ResolvedVersion takes the trimmed DSH_RUNTIME_VERSION value when it is set
 * and not blank, and otherwise falls back to DefaultVersion. Dependencies maps all 21 names to
 * that single version. DeepSeekHarnessRuntimeProvisioner sorts those entries by key, writes them
 * into package.json, and puts ResolvedVersion into its install marker.
 */
using System;
using System.Collections.Generic;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Pinned <c>@deepseek-ai/dsh-*</c> package set the adapter writes into the managed runtime package.json.
/// Version resolution: the DSH_RUNTIME_VERSION environment variable, else the compiled pin.
/// </summary>
public static class DeepSeekHarnessPackageManifest
{
    /// <summary>Compiled upstream pin.</summary>
    public const string DefaultVersion = "0.1.1-rc.2";

    /// <summary>
    /// Name of the override variable. A non-blank value replaces DefaultVersion for every package
    /// at once, because all packages share one version.
    /// </summary>
    public const string VersionEnvVar = "DSH_RUNTIME_VERSION";

    public const string SdkJsonRpcDemo = "@deepseek-ai/dsh-sdk-jsonrpc-demo";

    public const string SdkJsonRpcServer = "@deepseek-ai/dsh-sdk-jsonrpc-server";

    public const string LlmDeepseek = "@deepseek-ai/dsh-llm-deepseek";

    public const string SandboxLocal = "@deepseek-ai/dsh-sandbox-local";

    public const string SandboxPolicy = "@deepseek-ai/dsh-sandbox-policy";

    public const string UserApproval = "@deepseek-ai/dsh-user-approval";

    public const string SubprocessLocal = "@deepseek-ai/dsh-subprocess-local";

    public const string BashLocal = "@deepseek-ai/dsh-bash-local";

    public const string AgentSpineDemo = "@deepseek-ai/dsh-agent-spine-demo";

    public const string SessionPersistenceJsonl = "@deepseek-ai/dsh-session-persistence-jsonl";

    public const string SessionCheckpointPolicy = "@deepseek-ai/dsh-session-checkpoint-policy";

    public const string Subagent = "@deepseek-ai/dsh-subagent";

    public const string SubagentSpawnInProcess = "@deepseek-ai/dsh-subagent-spawn-in-process";

    public const string ToolSubagent = "@deepseek-ai/dsh-tool-subagent";

    public const string ToolTodo = "@deepseek-ai/dsh-tool-todo";

    public const string FsLocal = "@deepseek-ai/dsh-fs-local";

    public const string FsObservationPolicy = "@deepseek-ai/dsh-fs-observation-policy";

    public const string ToolFs = "@deepseek-ai/dsh-tool-fs";

    public const string ToolFsSearch = "@deepseek-ai/dsh-tool-fs-search";

    public const string TokenMeter = "@deepseek-ai/dsh-token-meter";

    public const string CompactionBasic = "@deepseek-ai/dsh-compaction-basic";

    public static string ResolvedVersion
    {
        get
        {
            // The variable is read on every property access with no caching, so an environment
            // change shows up on the next call.
            string? env = Environment.GetEnvironmentVariable(VersionEnvVar);
            if (!string.IsNullOrWhiteSpace(env))
            {
                // The value is trimmed but not otherwise checked. For example, " 0.2.0 " becomes
                // "0.2.0", and npm is the first thing to see any other text.
                return env.Trim();
            }

            return DefaultVersion;
        }
    }

    /// <summary>All pinned package names, each mapped to the resolved version.</summary>
    public static Dictionary<string, string> Dependencies()
    {
        // The version is read once so that all 21 entries get the same value, even if the
        // environment changes while the dictionary is being built.
        string v = ResolvedVersion;
        // A new dictionary is made on each call, so a caller that changes it does not affect other
        // callers. The keys are distinct constants, so no index assignment overwrites another.
        return new Dictionary<string, string>
        {
            [SdkJsonRpcDemo] = v,
            [SdkJsonRpcServer] = v,
            [LlmDeepseek] = v,
            [SandboxLocal] = v,
            [SandboxPolicy] = v,
            [UserApproval] = v,
            [SubprocessLocal] = v,
            [BashLocal] = v,
            [AgentSpineDemo] = v,
            [SessionPersistenceJsonl] = v,
            [SessionCheckpointPolicy] = v,
            [Subagent] = v,
            [SubagentSpawnInProcess] = v,
            [ToolSubagent] = v,
            [ToolTodo] = v,
            [FsLocal] = v,
            [FsObservationPolicy] = v,
            [ToolFs] = v,
            [ToolFsSearch] = v,
            [TokenMeter] = v,
            [CompactionBasic] = v,
        };
    }
}
