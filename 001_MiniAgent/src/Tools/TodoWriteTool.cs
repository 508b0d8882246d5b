using System.Text;
using System.Text.Json;

namespace MiniAgent.Tools;

/// <summary>
/// The model's task list: each call carries the whole list, which is checked and returned rendered,
/// so the model (and the chat showing the call) sees the current plan.
/// </summary>
public sealed class TodoWriteTool : AgentToolBase
{
    private static readonly string[] Statuses = ["pending", "in_progress", "completed"];

    public TodoWriteTool()
        : base(
            "todo_write",
            "Create or update the task list for the current work. Each call replaces the whole list. Every item has content and a status: pending, in_progress or completed. Keep exactly one item in_progress while working.",
            "Track multi-step work in a todo list",
            new[] { "Use todo_write to plan and track multi-step tasks; mark items completed as soon as they are done" },
            ToolSchemas.Parse("""
                {"type":"object","properties":{"todos":{"type":"array","description":"The complete, updated todo list","items":{"type":"object","properties":{"content":{"type":"string","description":"What to do"},"status":{"type":"string","enum":["pending","in_progress","completed"]},"activeForm":{"type":"string","description":"Present-tense form shown while in progress"}},"required":["content","status"]}}},"required":["todos"]}
                """),
            false)
    {
    }

    protected override Task<ToolExecutionResult> ExecuteCoreAsync(
        JsonElement args,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        if (args.ValueKind != JsonValueKind.Object
            || !args.TryGetProperty("todos", out var items)
            || items.ValueKind != JsonValueKind.Array)
        {
            throw new ToolArgumentException($"Invalid arguments for tool {Name}: todos array is required");
        }

        var list = new List<(string Content, string Status)>();
        var index = 0;
        foreach (var item in items.EnumerateArray())
        {
            // The index is incremented first, so item positions in error messages start at 1.
            index++;
            var content = ToolArgumentReader.RequiredString(item, Name, "content");
            var status = ToolArgumentReader.RequiredString(item, Name, "status");
            // The match is exact and case-sensitive, so "Completed" is rejected. One bad item
            // fails the whole call, and nothing is rendered.
            if (!Statuses.Contains(status))
            {
                throw new ToolArgumentException($"Invalid arguments for tool {Name}: todos[{index}].status must be one of {string.Join(", ", Statuses)}");
            }

            list.Add((content, status));
        }

        var text = new StringBuilder($"Todo list updated ({list.Count(todo => todo.Status == "completed")}/{list.Count} completed):");
        foreach (var (content, status) in list)
        {
            // in_progress shows as [~]. The only other accepted status left is pending, which
            // takes the default [ ] case.
            text.Append('\n').Append(status switch { "completed" => "[x] ", "in_progress" => "[~] ", _ => "[ ] " }).Append(content);
        }

        return Task.FromResult(ToolExecutionResult.Text(text.ToString()));
    }
}
