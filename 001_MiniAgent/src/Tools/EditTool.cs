/*
 * Implements the edit tool. The file is read whole, and oldText must occur exactly once,
 * overlapping matches included. Only that span is replaced before the file is rewritten. A missing
 * file or an empty oldText throws as an argument error. No match or several matches return an
 * error result the model can act on.
 */
using System.Text.Json;

namespace MiniAgent.Tools;

/// <summary>
/// Replaces one exact, unique occurrence of oldText in a file with newText.
/// </summary>
public sealed class EditTool : AgentToolBase
{
    public EditTool()
        : base(
            "edit",
            "Edit a file by replacing exact text. The oldText must match exactly (including whitespace) and occur exactly once in the file. Use this for precise, surgical edits.",
            "Make surgical edits to files (find exact text and replace)",
            new[] { "Use edit for precise changes (old text must match exactly)" },
            ToolSchemas.Parse("""
                {"type":"object","properties":{"path":{"type":"string","description":"Path to the file to edit (relative or absolute)"},"oldText":{"type":"string","description":"Exact text to find and replace (must match exactly)"},"newText":{"type":"string","description":"New text to replace the old text with"}},"required":["path","oldText","newText"]}
                """),
            false)
    {
    }

    protected override async Task<ToolExecutionResult> ExecuteCoreAsync(
        JsonElement args,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var path = ToolArgumentReader.RequiredString(args, Name, "path");
        var oldText = ToolArgumentReader.RequiredString(args, Name, "oldText");
        var newText = ToolArgumentReader.RequiredString(args, Name, "newText");
        // An empty oldText would match at index 0 and make the occurrence count below divide by
        // zero.
        if (oldText.Length == 0)
        {
            throw new ToolArgumentException($"Invalid arguments for tool {Name}: oldText must not be empty");
        }

        var filePath = ToolPaths.Resolve(path, context.WorkingDirectory);
        if (!File.Exists(filePath))
        {
            throw new ToolArgumentException("File not found: " + filePath);
        }

        var content = await File.ReadAllTextAsync(filePath, cancellationToken).ConfigureAwait(false);
        var first = content.IndexOf(oldText, StringComparison.Ordinal);
        if (first < 0)
        {
            return ToolExecutionResult.Error($"Could not find the exact text in {path}. The old text must match exactly including all whitespace and newlines.");
        }

        // Searching again from first + 1, rather than from the end of the match, also catches
        // overlapping repeats.
        if (content.IndexOf(oldText, first + 1, StringComparison.Ordinal) >= 0)
        {
            // Each removed match shortens the text by oldText.Length. For example, "x=1;" in
            // "x=1;x=1;" gives (8 - 0) / 4 = 2.
            var occurrences = (content.Length - content.Replace(oldText, string.Empty, StringComparison.Ordinal).Length) / oldText.Length;
            return ToolExecutionResult.Error($"Found {occurrences} occurrences of the text in {path}. The text must be unique. Please provide more context to make it unique.");
        }

        // Splicing around the first match leaves the rest of the text as read, whereas Replace
        // would change every occurrence.
        var updated = string.Concat(content.AsSpan(0, first), newText, content.AsSpan(first + oldText.Length));
        await File.WriteAllTextAsync(filePath, updated, cancellationToken).ConfigureAwait(false);
        return ToolExecutionResult.Text($"Successfully replaced text in {path}.");
    }
}
