/*
 * Turns agent.question tags into AgentQuestion objects, each carrying its agent.option choices,
 * and removes question and agent.form markup from the text shown to the user. Parse reads each
 * question's attributes and options and keeps only questions that have at least one option.
 * Extract applies Parse to an assistant ChatMessage, or to an override text, and then copies
 * stored answers onto the parsed questions by matching question text. StripTags is shared with
 * AgentMessageParser, which calls it to clean message text.
 */
using System.Text.RegularExpressions;
using Agent.Data;
using Agent.Models;

namespace Agent.Services;

public static class AgentQuestionParser
{
    /// <summary>
    /// Matches only an attribute-free opening form tag, ending at the first closing tag.
    /// </summary>
    private static readonly Regex FormBlockRegex =
        new(@"<agent\.form>(.*?)</agent\.form>", RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Group 1 holds the opening tag's attributes and group 2 holds the body that options are read
    /// from.
    /// </summary>
    private static readonly Regex QuestionRegex =
        new(@"<agent\.question\b([^>]*)>(.*?)</agent\.question>",
            RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Only self-closing option tags are recognised.
    /// </summary>
    private static readonly Regex OptionRegex =
        new(@"<agent\.option\b([^>]*?)/>", RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly Regex AttributeRegex =
        new(@"(\w[\w\-\.]*)\s*=\s*(?:""(?<val>[^""]*)""|'(?<val>[^']*)'|“(?<val>[\s\S]*?)”|‘(?<val>[\s\S]*?)’|«(?<val>[\s\S]*?)»|„(?<val>[\s\S]*?)”|‚(?<val>[\s\S]*?)’)",
            RegexOptions.Compiled);

    public static (string strippedContent, List<AgentQuestion> questions) Parse(string content)
    {
        if (string.IsNullOrEmpty(content))
            return (content, new List<AgentQuestion>());

        var questions = new List<AgentQuestion>();

        foreach (Match match in QuestionRegex.Matches(content))
        {
            var attributesString = match.Groups[1].Value;
            var inner = match.Groups[2].Value;

            var question = ParseQuestionAttributes(attributesString);

            foreach (Match optionMatch in OptionRegex.Matches(inner))
            {
                question.Options.Add(ParseOptionAttributes(optionMatch.Groups[1].Value));
            }

            // A question with no options is dropped. If at least one other question is kept,
            // StripTags still removes the dropped question's tags.
            if (question.Options.Count > 0)
                questions.Add(question);
        }

        // If no question survives, the content is returned untouched rather than stripped.
        if (questions.Count == 0)
            return (content, new List<AgentQuestion>());

        return (StripTags(content), questions);
    }

    public static string StripTags(string content)
    {
        if (string.IsNullOrEmpty(content))
            return content;

        // Returns early when neither pattern is present, so content without markup is not trimmed
        // or normalized.
        if (!FormBlockRegex.IsMatch(content) && !QuestionRegex.IsMatch(content))
            return content;

        // Form blocks are removed before bare questions, so a form and the questions inside it go
        // in one replacement.
        var stripped = FormBlockRegex.Replace(content, string.Empty);
        stripped = QuestionRegex.Replace(stripped, string.Empty);
        stripped = Regex.Replace(stripped, @"[ \t]+$", "", RegexOptions.Multiline);
        stripped = Regex.Replace(stripped, @"\n{3,}", "\n\n");
        return stripped.TrimEnd();
    }

    /// <summary>
    /// Re-parses an assistant <see cref="ChatMessage"/> into its question list
    /// and overlays any user answers stored on its
    /// <see cref="AssistantMessageContent.QuestionAnswers"/> map. The visible
    /// content is also stripped of the question tags so they no longer
    /// render as raw markup.
    /// </summary>
    public static (string? strippedContent, List<AgentQuestion> questions) Extract(
        ChatMessage? message, string? contentOverride = null)
    {
        // A null message or non-assistant content yields null text and an empty list.
        if (message?.Content is not AssistantMessageContent assistantContent)
            return (null, new List<AgentQuestion>());

        // A non-null override replaces the stored content, even when it is empty.
        var rawContent = contentOverride ?? assistantContent.Content;
        var (stripped, parsed) = Parse(rawContent);
        // With no questions, the stripped value is the raw content unchanged.
        if (parsed.Count == 0)
            return (stripped, parsed);

        if (assistantContent.QuestionAnswers is { Count: > 0 })
        {
            foreach (var question in parsed)
            {
                // Answers are looked up by exact question text using the dictionary's comparer.
                // Questions without a question attribute never receive an answer, and two
                // questions with the same text receive the same answer.
                if (!string.IsNullOrEmpty(question.Question) &&
                    assistantContent.QuestionAnswers.TryGetValue(question.Question, out var stored))
                {
                    question.Answer = stored;
                    question.Status = "answered";
                }
            }
        }

        return (stripped, parsed);
    }

    private static AgentQuestion ParseQuestionAttributes(string attributesString)
    {
        var question = new AgentQuestion();
        foreach (Match m in AttributeRegex.Matches(attributesString))
        {
            var key = m.Groups[1].Value.ToLowerInvariant();
            var val = m.Groups["val"].Value;

            switch (key)
            {
                case "header":
                    question.Header = val;
                    break;
                case "question":
                    question.Question = val;
                    break;
                case "multiselect":
                    // bool.TryParse accepts "true" or "False" in any case; otherwise only "1" or
                    // any casing of "yes" gives true, so "0" or "y" gives false.
                    if (bool.TryParse(val, out var multi))
                        question.MultiSelect = multi;
                    else
                        question.MultiSelect = val == "1" || val.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    break;
            }
        }
        return question;
    }

    private static AgentQuestionOption ParseOptionAttributes(string attributesString)
    {
        var option = new AgentQuestionOption();
        foreach (Match m in AttributeRegex.Matches(attributesString))
        {
            var key = m.Groups[1].Value.ToLowerInvariant();
            var val = m.Groups["val"].Value;

            switch (key)
            {
                // Keys are matched lowercased, the last duplicate wins, and unknown keys are
                // ignored.
                case "label":
                    option.Label = val;
                    break;
                case "description":
                    option.Description = val;
                    break;
                case "preview":
                    option.Preview = val;
                    break;
            }
        }
        return option;
    }
}
