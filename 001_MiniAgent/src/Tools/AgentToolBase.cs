using System.Text.Json;

namespace MiniAgent.Tools;

/// <summary>
/// Common shape of the built-in tools: fixed metadata given to the constructor and one
/// ExecuteCoreAsync per tool. Read-only tools are safe to run in parallel with each other.
/// </summary>
public abstract class AgentToolBase : IAgentTool
{
    private readonly bool isReadOnly;

    protected AgentToolBase(string name, string description, string snippet, IReadOnlyList<string> guidelines,
        JsonElement parametersSchema, bool isReadOnly)
    {
        Name = name;
        Description = description;
        Snippet = snippet;
        Guidelines = guidelines;
        ParametersSchema = parametersSchema;
        this.isReadOnly = isReadOnly;
    }

    public string Name { get; }

    public string Description { get; }

    public string Snippet { get; }

    public IReadOnlyList<string> Guidelines { get; }

    public JsonElement ParametersSchema { get; }

    /// <summary>
    /// Read-only tools change nothing, so a run of consecutive calls to them may execute together.
    /// </summary>
    public bool IsParallelSafe => isReadOnly;

    /// <summary>
    /// Argument errors surface as <see cref="ToolArgumentException"/>; the agent loop turns any
    /// exception into an error result.
    /// </summary>
    public Task<ToolExecutionResult> ExecuteAsync(string toolCallId, JsonElement args, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ExecuteCoreAsync(args, context, cancellationToken);
    }

    protected abstract Task<ToolExecutionResult> ExecuteCoreAsync(JsonElement args, ToolExecutionContext context,
        CancellationToken cancellationToken);
}
