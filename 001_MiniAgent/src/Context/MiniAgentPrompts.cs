/*
 * Builds the system prompt text from a list of tools. BuildBasePrompt turns every tool with a
 * non-empty snippet into a "- name: snippet" line and asks BuildGuidelines for the merged
 * guideline list. It then joins the fixed identity text, the tool section, the guidelines and the
 * interactive-markup contract into one string. BuildGuidelines picks an optional shell guideline
 * from the set of tool names, then adds each tool's own guidelines in list order and two fixed
 * ones. AddGuideline trims every entry and drops empty or repeated ones. No state lives between
 * calls: the output depends only on the tool list passed in.
 */
namespace MiniAgent.Context;

/// <summary>One tool's contribution to the prompt: its name and its one-line snippet (an empty
/// snippet leaves the tool unlisted). Guidelines are merged into the guideline list.</summary>
public class PromptTool
{
    /// <summary>guidelines null = empty (the common tool adds no guidelines). Order is the caller's:
    /// callers keep their tool list order.</summary>
    public PromptTool(string name, string snippet, IReadOnlyList<string>? guidelines = null)
    {
        Name = name;
        Snippet = snippet;
        // Normalizing null to an empty array here lets BuildGuidelines loop over Guidelines
        // without a null check.
        Guidelines = guidelines ?? Array.Empty<string>();
    }

    public string Name
    {
        get;
    }

    public string Snippet
    {
        get;
    }

    public IReadOnlyList<string> Guidelines
    {
        get;
    }
}

/// <summary>
/// MiniAgent's system prompt text: the identity line, the tool list, the guidelines and the
/// interactive-markup contract for structured questions and action buttons.
/// </summary>
public static class MiniAgentPrompts
{
    /// <summary>The line that opens the base prompt.</summary>
    public const string IdentityLine = "You are an expert coding assistant operating inside MiniAgent, a coding agent harness. You help users by reading files, executing commands, editing code, and writing new files.";

    /// <summary>The structured-question plus action-button markup contract as VERBATIM prompt text:
    /// the same text BuildBasePrompt appends after the guidelines.</summary>
    public const string InteractiveMarkupSection =
        "Asking the user a question:\n" +
        "To ask a structured multiple-choice question, emit a form — the server parses it at read time and renders a question card:\n" +
        "<agent.form>\n" +
        "  <agent.question header=\"Database\" question=\"Which database should I use?\" multiSelect=\"false\">\n" +
        "    <agent.option label=\"SQLite\" description=\"Embedded, zero-config\"/>\n" +
        "    <agent.option label=\"PostgreSQL\" description=\"Production-grade\"/>\n" +
        "  </agent.question>\n" +
        "</agent.form>\n" +
        "- One <agent.form> may hold several <agent.question>. multiSelect=\"true\" = checkboxes, \"false\" (default) = radio.\n" +
        "- <agent.question> attributes: header (short label), question (the prompt), multiSelect.\n" +
        "- <agent.option> attributes: label (the value / answer key), description (optional).\n" +
        "- Use ONLY straight ASCII \" in attributes — no typographic or single quotes.\n" +
        "- The form is stripped from the rendered text and shown as a card below the message.\n" +
        "- The user's selection arrives as the next ordinary user message — stop after asking, do not wait for a tool result.\n" +
        "- Use this only for bounded choices; for open-ended input, ask in plain prose.\n" +
        "\n" +
        "Action buttons:\n" +
        "<agent.button caption=\"Continue\" style=\"primary\" action=\"send\" prompt=\"Proceed with the next step\" target=\"new\" redirect=\"true\"/>\n" +
        "- <agent.button> attributes: caption (button text), style (primary or secondary), action (\"send\" sends the prompt), prompt (the message sent on click), target (\"new\" opens a brand-new chat, otherwise the current one), redirect (true switches the view to that chat), autoclick (true fires the button without waiting for a click — continuation flows only).\n" +
        "- Boolean attributes (redirect, autoclick) may be written without a value: a bare autoclick means autoclick=\"true\".\n" +
        "- A button prompt becomes the FIRST message of a brand-new chat and is all the context its agent gets: it must be self-contained, naming everything that chat cannot see.\n" +
        "- A button may carry skill=\"name\" — the chat it opens starts with that skill already loaded first; without the attribute the new chat inherits the source chat's skill.\n" +
        "- NEVER repeat button markup anywhere in a response — not in prose, not in code blocks or inline code: every occurrence is parsed into a rendered live button. Describe the button in words instead; emit the tag exactly once.";

    /// <summary>Builds the base system prompt: the identity line, the snippet list of the given
    /// tools ("(none)" when no tool has a snippet), the merged guidelines and the interactive-markup
    /// contract. Callers pass every tool of the active set; a caller without tools passes none.</summary>
    public static string BuildBasePrompt(IReadOnlyList<PromptTool>? tools = null)
    {
        // A null list behaves exactly like an empty one: the tool section becomes "(none)" and
        // only the fixed guidelines remain.
        tools ??= Array.Empty<PromptTool>();
        var toolLines = new System.Text.StringBuilder();
        foreach (PromptTool tool in tools)
        {
            // A tool with a null or empty snippet is left out of the tool list, but it still
            // counts in BuildGuidelines, both for the shell check and for its own guidelines.
            if (!string.IsNullOrEmpty(tool.Snippet))
            {
                // The newline goes only between entries, so the section has no trailing newline
                // and the template's own "\n\n" supplies the gap. For example, bash with snippet
                // "Run commands" and read with snippet "Read files" give "- bash: Run commands\n-
                // read: Read files".
                if (toolLines.Length > 0)
                {
                    toolLines.Append('\n');
                }

                toolLines.Append("- ").Append(tool.Name).Append(": ").Append(tool.Snippet);
            }
        }

        if (toolLines.Length == 0)
        {
            // Reached when the list is empty or every snippet is empty, so the heading "Available
            // tools:" is never followed by a blank line.
            toolLines.Append("(none)");
        }

        // All tools are passed, including the ones left out of the tool list, because guidelines
        // are keyed by name and not by snippet.
        string guidelines = BuildGuidelines(tools);

        // The identity line and the markup contract are spelled out literally here rather than
        // built from IdentityLine and InteractiveMarkupSection, so keeping them identical to those
        // constants means editing both places together.
        return
            "You are an expert coding assistant operating inside MiniAgent, a coding agent harness. You help users by reading files, executing commands, editing code, and writing new files.\n\n" +
            "Available tools:\n" +
            $"{toolLines}\n\n" +
            "In addition to the tools above, you may have access to other custom tools depending on the project.\n\n" +
            "Guidelines:\n" +
            guidelines +
            "\n\nAsking the user a question:\n" +
            "To ask a structured multiple-choice question, emit a form — the server parses it at read time and renders a question card:\n" +
            "<agent.form>\n" +
            "  <agent.question header=\"Database\" question=\"Which database should I use?\" multiSelect=\"false\">\n" +
            "    <agent.option label=\"SQLite\" description=\"Embedded, zero-config\"/>\n" +
            "    <agent.option label=\"PostgreSQL\" description=\"Production-grade\"/>\n" +
            "  </agent.question>\n" +
            "</agent.form>\n" +
            "- One <agent.form> may hold several <agent.question>. multiSelect=\"true\" = checkboxes, \"false\" (default) = radio.\n" +
            "- <agent.question> attributes: header (short label), question (the prompt), multiSelect.\n" +
            "- <agent.option> attributes: label (the value / answer key), description (optional).\n" +
            "- Use ONLY straight ASCII \" in attributes — no typographic or single quotes.\n" +
            "- The form is stripped from the rendered text and shown as a card below the message.\n" +
            "- The user's selection arrives as the next ordinary user message — stop after asking, do not wait for a tool result.\n" +
            "- Use this only for bounded choices; for open-ended input, ask in plain prose.\n" +
            "\n" +
            "Action buttons:\n" +
            "<agent.button caption=\"Continue\" style=\"primary\" action=\"send\" prompt=\"Proceed with the next step\" target=\"new\" redirect=\"true\"/>\n" +
            "- <agent.button> attributes: caption (button text), style (primary or secondary), action (\"send\" sends the prompt), prompt (the message sent on click), target (\"new\" opens a brand-new chat, otherwise the current one), redirect (true switches the view to that chat), autoclick (true fires the button without waiting for a click — continuation flows only).\n" +
            "- Boolean attributes (redirect, autoclick) may be written without a value: a bare autoclick means autoclick=\"true\".\n" +
            "- A button prompt becomes the FIRST message of a brand-new chat and is all the context its agent gets: it must be self-contained, naming everything that chat cannot see.\n" +
            "- A button may carry skill=\"name\" — the chat it opens starts with that skill already loaded first; without the attribute the new chat inherits the source chat's skill.\n" +
            "- NEVER repeat button markup anywhere in a response — not in prose, not in code blocks or inline code: every occurrence is parsed into a rendered live button. Describe the button in words instead; emit the tag exactly once.";
    }

    /// <summary>The shell guideline when a shell tool is present without grep, find or ls, then the
    /// guidelines of each tool in order, then the two fixed guidelines; trimmed and
    /// first-occurrence deduplicated.</summary>
    private static string BuildGuidelines(IReadOnlyList<PromptTool> tools)
    {
        // Names are compared ordinally, so "Bash" or "BASH" does not count as bash, and duplicate
        // tool names collapse into one entry.
        HashSet<string> toolSet = new(tools.Select(tool => tool.Name), StringComparer.Ordinal);
        bool hasBash = toolSet.Contains("bash");
        bool hasPowerShell = toolSet.Contains("powershell");
        bool hasParallelBash = toolSet.Contains("parallel_bash");
        bool hasGrep = toolSet.Contains("grep");
        bool hasFind = toolSet.Contains("find");
        bool hasLs = toolSet.Contains("ls");

        var guidelines = new List<string>();
        // Dedup runs on the trimmed text with ordinal comparison, so only exact matches after
        // trimming are treated as the same guideline; a change in case keeps both.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Any one of grep, find or ls suppresses the shell guideline entirely. With bash and grep,
        // for example, no shell guideline is added.
        if ((hasBash || hasPowerShell || hasParallelBash) && !hasGrep && !hasFind && !hasLs)
        {
            // Both shells present gets the combined wording. This holds whether or not
            // parallel_bash is also present.
            if (hasBash && hasPowerShell)
            {
                AddGuideline(guidelines, seen, "Use bash or PowerShell for file operations like listing, searching, and finding files");
            }
            else if (hasPowerShell)
            {
                // PowerShell without bash lands here, including when parallel_bash is also
                // present.
                AddGuideline(guidelines, seen, "Use PowerShell for file operations like listing, searching, and finding files");
            }
            else
            {
                // Covers bash alone, bash with parallel_bash, and parallel_bash alone: the last
                // case also gets the bash wording.
                AddGuideline(guidelines, seen, "Use bash for file operations like ls, rg, find");
            }
        }

        // Tool guidelines follow the shell guideline and keep the caller's tool order. Within each
        // tool they keep the order of its own list.
        foreach (PromptTool tool in tools)
        {
            foreach (string guideline in tool.Guidelines)
            {
                AddGuideline(guidelines, seen, guideline);
            }
        }

        // Tool guidelines come first, so a tool that already supplies this exact text, for example
        // "  Be concise in your responses ", keeps its earlier position and this call adds
        // nothing.
        AddGuideline(guidelines, seen, "Be concise in your responses");
        AddGuideline(guidelines, seen, "Show file paths clearly when working with files");

        // The result always holds at least two lines, since the two fixed guidelines above are
        // always present by this point. Each line gets a "- " prefix, and there is no trailing
        // newline.
        return string.Join("\n", guidelines.Select(guideline => "- " + guideline));
    }

    /// <summary>Trim first, then drop empty and duplicate guidelines.</summary>
    private static void AddGuideline(List<string> guidelines, HashSet<string> seen, string guideline)
    {
        string normalized = guideline.Trim();
        // Seen holds the trimmed form, so " x" and "x " count as one guideline and the first one's
        // position wins.
        if (normalized.Length == 0 || !seen.Add(normalized))
        {
            return;
        }

        guidelines.Add(normalized);
    }
}
