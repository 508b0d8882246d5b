/*
 * Bundles what a tool may need during one call: the working directory, the session file and id,
 * the provider and model, skills, parallelism limits and an optional search cache. Both
 * parallelism limits are resolved once in the constructor by the tool classes that own them. The
 * skill list is resolved lazily on first read.
 */
namespace MiniAgent.Tools;

using System;
using System.Collections.Generic;
using MiniAgent.Context;

/// <summary>
/// Agent execution context injected into every tool invocation.
/// </summary>
public class ToolExecutionContext
{
    private readonly Func<IReadOnlyList<Skill>>? skillsProvider;
    private IReadOnlyList<Skill>? skills;

    public ToolExecutionContext(
        string workingDirectory,
        string sessionFile,
        string sessionId,
        string provider,
        string modelId,
        IReadOnlyList<Skill>? skills = null,
        Func<IReadOnlyList<Skill>>? skillsProvider = null,
        int? searchMaxParallelism = null,
        int? parallelBashThreads = null)
    {
        this.skills = skills;
        this.skillsProvider = skillsProvider;
        // Null limits go to GrepTool and ParallelBashTool to resolve, and the properties keep the
        // resolved values.
        SearchMaxParallelism = GrepTool.ResolveMaxParallelism(searchMaxParallelism);
        ParallelBashThreads = ParallelBashTool.ResolveThreads(parallelBashThreads);
        WorkingDirectory = workingDirectory;
        SessionFile = sessionFile;
        SessionId = sessionId;
        Provider = provider;
        ModelId = modelId;
    }

    /// <summary>
    /// This internal overload also attaches a DirectoryCache. It chains to the public constructor,
    /// so every other property is set the same way.
    /// </summary>
    internal ToolExecutionContext(
        string workingDirectory,
        string sessionFile,
        string sessionId,
        string provider,
        string modelId,
        IReadOnlyList<Skill>? skills,
        Func<IReadOnlyList<Skill>>? skillsProvider,
        DirectoryCache? searchCache,
        int? searchMaxParallelism = null,
        int? parallelBashThreads = null)
        : this(workingDirectory, sessionFile, sessionId, provider, modelId, skills, skillsProvider, searchMaxParallelism, parallelBashThreads)
    {
        SearchCache = searchCache;
    }

    public string WorkingDirectory { get; }

    public string SessionFile { get; }

    public string SessionId { get; }

    public string Provider { get; }

    public string ModelId { get; }

    /// <summary>
    /// An explicit skills list takes precedence. Otherwise the provider is called on first access
    /// and its result is kept for later reads. With neither, or if the provider returns null, an
    /// empty array is stored.
    /// </summary>
    public IReadOnlyList<Skill> Skills
        => skills ??= skillsProvider?.Invoke() ?? Array.Empty<Skill>();

    internal DirectoryCache? SearchCache { get; }

    public int SearchMaxParallelism { get; }

    public int ParallelBashThreads { get; }
}
