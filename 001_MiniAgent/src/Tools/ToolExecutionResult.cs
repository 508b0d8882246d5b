/*
 * Holds a tool's text blocks and an error flag. Text and Error each wrap one string as a
 * single-block result and differ only in IsError.
 */
using System.Collections.Generic;
using MiniAgent.Types;

namespace MiniAgent.Tools;

public class ToolExecutionResult
{
    public ToolExecutionResult(IReadOnlyList<TextContent> content, bool isError = false)
    {
        Content = content;
        IsError = isError;
    }

    public IReadOnlyList<TextContent> Content { get; }

    public bool IsError { get; }

    public static ToolExecutionResult Text(string text)
        => new(new[] { new TextContent(text) });

    public static ToolExecutionResult Error(string text)
        => new(new[] { new TextContent(text) }, isError: true);
}
