using System.Text.RegularExpressions;

namespace Agent.Services.Telegram;

/// <summary>
/// Converts standard Markdown to Telegram HTML format.
/// </summary>
public static class TelegramMarkdownConverter
{
    /// <summary>
    /// Convert Markdown text to Telegram HTML.
    /// Supports: **bold**, *italic*, `code`, ```blocks```, > blockquotes, headers, links.
    /// </summary>
    public static string ToTelegramHtml(string markdown)
    {
        if (string.IsNullOrEmpty(markdown))
            return markdown;

        // Only \n splits lines, so with CRLF input each line keeps its trailing \r.
        var lines = markdown.Split('\n');
        var result = new List<string>();

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];

            // Handle code blocks
            if (IsCodeBlockStart(line))
            {
                var codeLines = new List<string>();
                i++; // Skip opening fence
                // An unclosed fence takes every remaining line into the block. When a closing
                // fence is found, the outer i++ steps past it.
                while (i < lines.Length && !IsCodeBlockStart(lines[i]))
                {
                    codeLines.Add(lines[i]);
                    i++;
                }
                var lang = ExtractLanguage(line);
                // Code blocks are escaped but never passed through ConvertInline, so their
                // Markdown characters stay literal.
                var codeContent = EscapeHtml(string.Join("\n", codeLines));
                var codeBlock = !string.IsNullOrEmpty(lang)
                    ? $"<pre><code class=\"language-{lang}\">{codeContent}</code></pre>"
                    : $"<pre><code>{codeContent}</code></pre>";
                result.Add(codeBlock);
                continue;
            }

            // Handle blockquotes
            if (IsBlockquote(line))
            {
                var quoteLines = new List<string>();
                while (i < lines.Length && IsBlockquote(lines[i]))
                {
                    // Both '>' and spaces are trimmed repeatedly, so nested markers such as "> >
                    // x" collapse to "x".
                    quoteLines.Add(lines[i].TrimStart('>', ' '));
                    i++;
                }
                // The while loop stops on the first non-quote line; stepping back lets the for
                // loop's i++ land on that line instead of skipping it.
                i--; // Back up since loop will increment
                var quoteText = ConvertInline(string.Join("\n", quoteLines));
                result.Add($"<blockquote>{quoteText}</blockquote>");
                continue;
            }

            // Handle headers
            if (line.Trim().StartsWith("# "))
            {
                var text = line.TrimStart('#', ' ');
                result.Add($"<b>{ConvertInline(text)}</b>");
                continue;
            }
            if (line.Trim().StartsWith("## "))
            {
                var text = line.TrimStart('#', ' ');
                result.Add($"<b>{ConvertInline(text)}</b>");
                continue;
            }
            if (line.Trim().StartsWith("### "))
            {
                var text = line.TrimStart('#', ' ');
                result.Add($"<b>{ConvertInline(text)}</b>");
                continue;
            }

            // Regular line - apply inline formatting
            result.Add(ConvertInline(line));
        }

        return string.Join("\n", result);
    }

    /// <summary>
    /// Convert inline Markdown (bold, italic, code, links) to HTML.
    ///
    /// Order matters: HTML-escape first so only real tags survive, then the
    /// clean-text regexes (code, links) are lifted out into opaque slots before
    /// the emphasis regexes run, so a `*` inside inline code or inside a URL
    /// does not match the italic/bold patterns.
    /// </summary>
    private static string ConvertInline(string text)
    {
        // Escaping happens first, so the lifted code and link text is already escaped and is not
        // escaped twice.
        var html = EscapeHtml(text);
        var lifted = new List<string>();

        // Lift verbatim regions out (safe from later emphasis/escape passes).
        html = Lift(html, "`([^`]+)`",
            m => $"<code>{m.Groups[1].Value}</code>", lifted);
        // Group 2 is the URL up to the first space or ')'; any title text after it is dropped.
        // Link text still gets emphasis, while the href does not.
        html = Lift(html, @"\[([^\]]+)\]\(([^\s)]+)[^)]*\)",
            m => $"<a href=\"{m.Groups[2].Value}\">{ApplyEmphasis(m.Groups[1].Value)}</a>", lifted);

        // Emphasis on the remaining plain text.
        html = ApplyEmphasis(html);

        // Restore everything that was lifted (later slots may contain earlier ones).
        for (int i = lifted.Count - 1; i >= 0; i--)
            html = html.Replace(Slot(i), lifted[i]);

        return html;
    }

    /// <summary>
    /// Bold/italic/strike/spoiler over already-escaped text.
    /// </summary>
    private static string ApplyEmphasis(string html)
    {
        // Double markers run before single ones so that **x** does not become nested italics. The
        // lookarounds below then skip any leftover doubled markers.
        html = RegexReplace(html, @"\*\*(.+?)\*\*", "<b>$1</b>");
        html = RegexReplace(html, @"__(.+?)__", "<b>$1</b>");
        // Single asterisk italic, but not part of ** pairs.
        html = RegexReplace(html, @"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)", "<i>$1</i>");
        // Underscores inside words, as in snake_case identifiers, are left as they are.
        html = RegexReplace(html, @"(?<!\w)_(?!_)(.+?)(?<!_)_(?!\w)", "<i>$1</i>");
        html = RegexReplace(html, @"~~(.+?)~~", "<s>$1</s>");
        html = RegexReplace(html, @"\|\|(.+?)\|\|", "<tg-spoiler>$1</tg-spoiler>");
        return html;
    }

    private static string Lift(string html, string pattern,
        Func<Match, string> render, List<string> lifted)
    {
        // The two-second timeout bounds backtracking; on timeout Regex throws
        // RegexMatchTimeoutException out to the caller.
        return Regex.Replace(html, pattern, m =>
        {
            lifted.Add(render(m));
            return Slot(lifted.Count - 1);
        }, RegexOptions.None, TimeSpan.FromSeconds(2));
    }

    // Out-of-band markers (SOH/STX) that can't appear in escaped user text.
    private static string Slot(int index) => $"\x01{index}\x02";

    private static string RegexReplace(string input, string pattern, string replacement) =>
        Regex.Replace(input, pattern, replacement, RegexOptions.None, TimeSpan.FromSeconds(2));

    /// <summary>
    /// &amp; is replaced first; doing it later would re-escape the &amp; in &amp;lt; and the other
    /// entities.
    /// </summary>
    private static string EscapeHtml(string text)
    {
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }

    private static bool IsCodeBlockStart(string line)
    {
        return line.TrimStart().StartsWith("```");
    }

    private static string ExtractLanguage(string line)
    {
        // Everything after the three backticks is the language tag, for example "```c#" yields
        // "c".
        var lang = line.TrimStart().Substring(3).Trim();
        // Keep only letters and digits
        return new string(lang.Where(c => char.IsLetterOrDigit(c)).ToArray());
    }

    private static bool IsBlockquote(string line)
    {
        return line.TrimStart().StartsWith(">");
    }
}
