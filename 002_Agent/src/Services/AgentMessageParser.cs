/*
 * Pulls agent.message blocks out of assistant text and turns each block into an AgentMessage with
 * cleaned text, buttons and image or file attachments. It also returns the surrounding content
 * with those blocks removed. Parse matches blocks across the whole content, hands button parsing
 * to AgentButtonParser and reads attachment tags with the shared attribute reader. CleanText
 * removes attachment, button and question markup from a block's text. GetButtonIndexOffsets walks
 * the same block matches alongside the button-tag matches to tell how many button tags come before
 * each block.
 */
using System.Text.RegularExpressions;
using Agent.Models;
using Agent.Services;

namespace Agent.Services;

public static class AgentMessageParser
{
    /// <summary>
    /// The lazy body with Singleline lets a block span newlines and end at the first closing tag
    /// after its opening tag.
    /// </summary>
    private static readonly Regex MessageRegex =
        new(@"<agent\.message\b[^>]*>(.*?)</agent\.message>",
            RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly Regex AttachmentRegex =
        new(@"<agent\.(image|file)\b([^>]*?)/>",
            RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly Regex ButtonTagCountRegex =
        new(@"<agent\.button\s[^>]*>",
            RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// A value may sit in straight double or single quotes or in typographic pairs, and every form
    /// captures into the named group val; straight-quoted values cannot contain their own quote
    /// mark.
    /// </summary>
    private static readonly Regex AttributeRegex =
        new(@"(\w[\w\-\.]*)\s*=\s*(?:""(?<val>[^""]*)""|'(?<val>[^']*)'|“(?<val>[\s\S]*?)”|‘(?<val>[\s\S]*?)’|«(?<val>[\s\S]*?)»|„(?<val>[\s\S]*?)”|‚(?<val>[\s\S]*?)’)",
            RegexOptions.Compiled);

    public static (string strippedContent, List<AgentMessage> messages) Parse(string content)
    {
        // Null or empty input comes back unchanged with an empty list.
        if (string.IsNullOrEmpty(content))
            return (content, new List<AgentMessage>());

        var messages = new List<AgentMessage>();

        foreach (Match match in MessageRegex.Matches(content))
        {
            var inner = match.Groups[1].Value;
            var msg = new AgentMessage
            {
                Text = CleanText(inner),
                Buttons = AgentButtonParser.Parse(inner).Item2
            };

            foreach (Match attMatch in AttachmentRegex.Matches(inner))
            {
                // The pattern allows only image or file, so anything that is not image is a file.
                var kind = attMatch.Groups[1].Value == "image"
                    ? AgentMessageAttachmentKind.Image
                    : AgentMessageAttachmentKind.File;
                msg.Attachments.Add(ParseAttachmentAttributes(kind, attMatch.Groups[2].Value));
            }

            messages.Add(msg);
        }

        // With no blocks the original content is returned as is, so it is not trimmed or
        // normalized.
        if (messages.Count == 0)
            return (content, new List<AgentMessage>());

        return (StripTags(content), messages);
    }

    /// <summary>
    /// Given the full content, returns one offset per agent.message block:
    /// the number of button tags that appear before that block.
    /// </summary>
    public static List<int> GetButtonIndexOffsets(string content)
    {
        var offsets = new List<int>();
        if (string.IsNullOrEmpty(content)) return offsets;

        var tagMatches = ButtonTagCountRegex.Matches(content);
        int cursor = 0;
        foreach (Match m in MessageRegex.Matches(content))
        {
            // Both match lists are in ascending index order, so the cursor only moves forward;
            // tags at 5, 40 and 90 with blocks at 30 and 100 give offsets [1, 3].
            while (cursor < tagMatches.Count && tagMatches[cursor].Index < m.Index)
                cursor++;
            offsets.Add(cursor);
        }
        return offsets;
    }

    public static string StripTags(string content)
    {
        if (string.IsNullOrEmpty(content) || !MessageRegex.IsMatch(content))
            return content;

        var stripped = MessageRegex.Replace(content, string.Empty);
        // Multiline makes $ match at each line end, so trailing spaces and tabs are removed from
        // every line.
        stripped = Regex.Replace(stripped, @"[ \t]+$", "", RegexOptions.Multiline);
        // Runs of three or more newlines collapse to one blank line, so "a\n\n\n\nb" becomes
        // "a\n\nb".
        stripped = Regex.Replace(stripped, @"\n{3,}", "\n\n");
        return stripped.TrimEnd();
    }

    private static string CleanText(string inner)
    {
        // Attachments go first, then button markup, then question markup, and the result is
        // trimmed at both ends.
        var stripped = AttachmentRegex.Replace(inner, string.Empty);
        stripped = AgentButtonParser.StripTags(stripped);
        stripped = AgentQuestionParser.StripTags(stripped);
        return stripped.Trim();
    }

    private static AgentMessageAttachment ParseAttachmentAttributes(AgentMessageAttachmentKind kind, string attributesString)
    {
        var attachment = new AgentMessageAttachment { Kind = kind };

        foreach (Match m in AttributeRegex.Matches(attributesString))
        {
            // Keys are lowercased so SRC and src match; values keep their case.
            var key = m.Groups[1].Value.ToLowerInvariant();
            var val = m.Groups["val"].Value;

            switch (key)
            {
                // Any of these aliases sets Source, and when several appear the last one wins;
                // unknown keys are ignored.
                case "src":
                case "path":
                case "url":
                case "href":
                    attachment.Source = val;
                    break;
                case "name":
                case "filename":
                    attachment.FileName = val;
                    break;
            }
        }

        return attachment;
    }
}
