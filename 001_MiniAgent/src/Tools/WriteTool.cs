using System.Text;
using System.Text.Json;

namespace MiniAgent.Tools;

/// <summary>
/// Writes content to a file, creating it and its parent directories or overwriting it.
/// </summary>
public sealed class WriteTool : AgentToolBase
{
    public WriteTool()
        : base(
            "write",
            "Write content to a file. Creates the file if it doesn't exist, overwrites if it does. Automatically creates parent directories.",
            "Create or overwrite files",
            new[] { "Use write only for new files or complete rewrites" },
            ToolSchemas.Parse("""
                {"type":"object","properties":{"path":{"type":"string","description":"Path to the file to write (relative or absolute)"},"content":{"type":"string","description":"Content to write to the file"}},"required":["path","content"]}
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
        var content = ToolArgumentReader.RequiredString(args, Name, "content");
        var filePath = ToolPaths.Resolve(path, context.WorkingDirectory);
        // A path naming an existing directory is rejected up front rather than failing in the
        // write.
        if (Directory.Exists(filePath))
        {
            throw new ToolArgumentException("Is a directory: " + filePath);
        }

        // Missing parent directories are created; existing ones are left as they are.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // An existing file is replaced entirely.
        await File.WriteAllTextAsync(filePath, content, cancellationToken).ConfigureAwait(false);
        // The count is UTF-8 bytes, so "é" counts as 2. The path is reported as given, not as
        // resolved.
        return ToolExecutionResult.Text($"Successfully wrote {Encoding.UTF8.GetByteCount(content)} bytes to {path}");
    }
}
