using System.Text.Json;

namespace MiniAgent.Types;

/// <summary>
/// What a provider request offers the model for one tool: name, description and the JSON schema
/// of its arguments.
/// </summary>
public sealed record ToolDefinition(string Name, string Description, JsonElement ParametersSchema);
