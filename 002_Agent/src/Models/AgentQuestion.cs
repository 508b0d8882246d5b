using System.Text.Json.Serialization;

namespace Agent.Models;

/// <summary>
/// One question in an AskUserQuestion bundle (header, question, options,
/// multiSelect) plus display-only <see cref="Answer"/> and <see cref="Status"/> fields.
/// </summary>
public class AgentQuestion
{
    [JsonPropertyName("header")]
    public string Header { get; set; } = string.Empty;

    [JsonPropertyName("question")]
    public string Question { get; set; } = string.Empty;

    [JsonPropertyName("options")]
    public List<AgentQuestionOption> Options { get; set; } = new();

    [JsonPropertyName("multiSelect")]
    public bool MultiSelect { get; set; }

    /// <summary>
    /// Answer and Status may be null when there is no answer yet.
    /// </summary>
    [JsonPropertyName("answer")]
    public string Answer { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; }
}
