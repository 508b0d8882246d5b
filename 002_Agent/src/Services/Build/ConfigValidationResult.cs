namespace Agent.Services.Build;

using System.Collections.Generic;

/// <summary>
/// Result of validating a configuration file.
/// </summary>
public class ConfigValidationResult
{
    /// <summary>
    /// Errors found during validation. These indicate config mistakes.
    /// An LLM reading these errors can attempt to fix issues automatically.
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// Warnings found during validation. These are informational.
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Raw output text. The primary content — error details with documentation links,
    /// or a success message, ready to be read by an LLM or displayed to users.
    /// </summary>
    public string RawOutput { get; set; } = "";

    /// <summary>
    /// True if any errors or warnings were found.
    /// </summary>
    public bool HasIssues => Errors.Count > 0 || Warnings.Count > 0;
}
