/*
 * Keeps the agent's tools in registration order with an ordinal, case-sensitive name index for
 * lookup. Registering a name again replaces the earlier tool and moves it to the end of the list.
 * CreateDefault builds the built-in set, removes disabled names, and then appends the extra tools.
 * Definitions for the model are cached, and prompt tools are rebuilt on each call.
 */
namespace MiniAgent.Tools;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MiniAgent.Context;
using MiniAgent.Types;

public sealed class ToolRegistry
{
    private readonly Dictionary<string, IAgentTool> _byName;
    private readonly List<IAgentTool> _tools;

    private IReadOnlyList<ToolDefinition>? _definitions;

    public ToolRegistry(IEnumerable<IAgentTool> tools)
    {
        _tools = new List<IAgentTool>();
        _byName = new Dictionary<string, IAgentTool>(StringComparer.Ordinal);

        foreach (var tool in tools)
        {
            Register(tool);
        }
    }

    public static ToolRegistry CreateDefault(
        IEnumerable<IAgentTool>? extraTools = null,
        IReadOnlyCollection<string>? disabledTools = null)
    {
        // Extra tools are registered after the defaults, so an extra tool with a built-in name
        // replaces it. The disabled check ignores case, unlike Resolve.
        return new ToolRegistry(DefaultTools()
            .Where(tool => disabledTools is null || !disabledTools.Contains(tool.Name, StringComparer.OrdinalIgnoreCase))
            .Concat(extraTools ?? Array.Empty<IAgentTool>()));
    }

    public IReadOnlyList<IAgentTool> Tools => _tools;

    /// <summary>
    /// Builds fresh instances of every default tool only to read their names.
    /// </summary>
    public static IReadOnlyList<string> BuiltInNames()
        => DefaultTools().Select(tool => tool.Name).ToList();

    public IAgentTool? Resolve(string? name)
        => name is not null && _byName.TryGetValue(name, out var tool)
            ? tool
            : null;

    /// <summary>
    /// Definitions are built once and cached. Caching holds because Register is private and only
    /// the constructor calls it, so the list never changes afterwards.
    /// </summary>
    public IReadOnlyList<ToolDefinition> ToToolDefinitions()
        => _definitions ??= _tools
            .Select(tool => new ToolDefinition(tool.Name, tool.Description, tool.ParametersSchema))
            .ToList();

    public IReadOnlyList<PromptTool> ToPromptTools()
    {
        return _tools
            .Select(tool => new PromptTool(tool.Name, tool.Snippet, tool.Guidelines))
            .ToList();
    }

    private static IEnumerable<IAgentTool> DefaultTools()
    {
        yield return new ReadTool();
        yield return new BashTool();
        yield return new ParallelBashTool();
        yield return new EditTool();
        yield return new WriteTool();
        yield return new GrepTool();
        yield return new FindTool();
        yield return new GlobTool();
        yield return new LsTool();
        yield return new LoadSkillTool();
        yield return new TodoWriteTool();
    }

    private void Register(IAgentTool tool)
    {
        // Removing the old instance before Add keeps one entry per name; for example, registering
        // X, then Y, then another X leaves the order Y, X.
        if (_byName.TryGetValue(tool.Name, out var old))
        {
            _tools.Remove(old);
        }

        _byName[tool.Name] = tool;
        _tools.Add(tool);
    }
}
