using System.Text.Json;

namespace MiniAgent.Tools;

public interface IAgentTool
{
    string Name { get; }
    string Description { get; }
    string Snippet { get; }
    IReadOnlyList<string> Guidelines { get; }
    JsonElement ParametersSchema { get; }

    /// <summary>
    /// True when this tool's <see cref="ExecuteAsync" /> is safe to run concurrently.
    /// Default <c>false</c>.
    /// </summary>
    bool IsParallelSafe => false;

    Task<ToolExecutionResult> ExecuteAsync(string toolCallId, JsonElement args, ToolExecutionContext context,
        CancellationToken cancellationToken);
}
