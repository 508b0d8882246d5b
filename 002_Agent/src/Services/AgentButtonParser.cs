using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Agent.Data;
using Agent.Models;

namespace Agent.Services
{
    /// <summary>
    /// Parses the &lt;agent.button&gt; tags an assistant message can embed, as XML-styled attributes.
    ///
    /// Attribute reference:
    ///   caption          Label shown for the button.
    ///   style            Visual style.
    ///   action           What the button does.
    ///   target           "new" opens a new chat carrying on from this one;
    ///                    any other value sends into the same chat.
    ///   prompt           Prompt text to send.
    ///   skill            Chat skill used for the resulting chat.
    ///   autoclick        Present (bare or set to true) means the button auto-clicks itself.
    ///   autoclick.delay  Positive number of seconds before an autoclick fires.
    ///   redirect         Boolean flag stored on the button.
    ///
    /// Bare attributes (e.g. autoclick without =...) are boolean flags. Values accept both straight
    /// and common angled quote styles.
    /// </summary>
    public static class AgentButtonParser
    {
        private static readonly Regex ButtonTagRegex = new(
            @"<agent\.button\s+((?>""[^""]*""|'[^']*'|“[\s\S]*?”|‘[\s\S]*?’|«[\s\S]*?»|„[\s\S]*?”|‚[\s\S]*?’|[^>])*?)\s*/?\s*>",
            RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex AttributeRegex = new(
            @"(?<name>\w[\w\-\.]*)(?<assign>\s*=\s*(?:""(?<val>[^""]*)""|'(?<val>[^']*)'|“(?<val>[\s\S]*?)”|‘(?<val>[\s\S]*?)’|«(?<val>[\s\S]*?)»|„(?<val>[\s\S]*?)”|‚(?<val>[\s\S]*?)’))?",
            RegexOptions.Compiled);

        /// <summary>
        /// Only these names become true when written bare; other bare names are ignored.
        /// </summary>
        private static readonly HashSet<string> BooleanAttributes = new()
        {
            "redirect",
            "autoclick"
        };

        public static (string Content, List<AgentButton> Buttons) Parse(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                // Returns the input unchanged, so a null input gives a null content.
                return (content, new List<AgentButton>());
            }

            var buttons = new List<AgentButton>();
            var matches = ButtonTagRegex.Matches(content);

            foreach (Match match in matches)
            {
                var attributesString = match.Groups[1].Value;
                var button = ParseAttributes(attributesString);
                buttons.Add(button);
            }

            // When there are no buttons, the content comes back untouched, with no whitespace
            // normalisation.
            if (buttons.Count == 0)
            {
                return (content, new List<AgentButton>());
            }

            var cleanedContent = StripTags(content);
            return (cleanedContent, buttons);
        }

        /// <summary>
        /// Removes agent.button tags while keeping markdown and surrounding text intact.
        /// </summary>
        public static string StripTags(string content)
        {
            if (string.IsNullOrEmpty(content) || !ButtonTagRegex.IsMatch(content))
            {
                return content;
            }

            var cleanedContent = ButtonTagRegex.Replace(content, string.Empty);
            // Trailing spaces left where a tag was removed are trimmed; runs of three or more
            // newlines collapse into one blank line.
            cleanedContent = Regex.Replace(cleanedContent, @"[ \t]+$", "", RegexOptions.Multiline);
            cleanedContent = Regex.Replace(cleanedContent, @"\n{3,}", "\n\n");
            return cleanedContent.TrimEnd();
        }

        /// <summary>
        /// Extracts buttons from an assistant message, preferring content parsing, then falling back to serialized data.
        /// </summary>
        public static (string Content, List<AgentButton> Buttons) Extract(ChatMessage? message)
        {
            if (message?.Content is not AssistantMessageContent assistantContent)
            {
                // Returns null content for a missing or non-assistant message; callers that read
                // only the buttons are unaffected.
                return (null!, new List<AgentButton>());
            }

            // Tags in the text take precedence; stored Buttons are used only when the text yields
            // none.
            if (!string.IsNullOrEmpty(assistantContent.Content))
            {
                var (cleaned, buttons) = Parse(assistantContent.Content);
                if (buttons.Count > 0)
                {
                    return (cleaned, buttons);
                }
            }

            if (assistantContent.Buttons is { Count: > 0 })
            {
                return (assistantContent.Content ?? "", assistantContent.Buttons);
            }

            return (assistantContent.Content ?? "", new List<AgentButton>());
        }

        private static AgentButton ParseAttributes(string attributesString)
        {
            var button = new AgentButton();
            var matches = AttributeRegex.Matches(attributesString);

            foreach (Match match in matches)
            {
                // Names are matched case-sensitively. Unknown names are ignored, and a repeated
                // attribute overwrites the earlier one.
                var name = match.Groups["name"].Value;

                // Bare attribute without "=" (e.g. autoclick) means a boolean flag.
                if (!match.Groups["assign"].Success)
                {
                    if (BooleanAttributes.Contains(name))
                    {
                        ApplyBoolean(button, name, true);
                    }
                    continue;
                }

                var value = match.Groups["val"].Value;

                switch (name)
                {
                    case "caption":
                        button.Caption = value;
                        break;
                    case "style":
                        button.Style = value;
                        break;
                    case "action":
                        button.Action = value;
                        break;
                    case "target":
                        button.Target = value;
                        break;
                    case "prompt":
                        button.Prompt = value;
                        break;
                    case "skill":
                        button.Skill = value;
                        break;
                    case "redirect":
                    case "autoclick":
                        // Values that bool.TryParse rejects, such as "yes", leave the flag
                        // unchanged.
                        if (bool.TryParse(value, out var flag))
                        {
                            ApplyBoolean(button, name, flag);
                        }
                        break;
                    case "autoclick.delay":
                        // Zero, negative or non-integer delays are ignored, so the delay from
                        // settings applies instead.
                        if (int.TryParse(value, out var delay) && delay > 0)
                        {
                            button.AutoclickDelay = delay;
                        }
                        break;
                }
            }

            return button;
        }

        private static void ApplyBoolean(AgentButton button, string name, bool value)
        {
            switch (name)
            {
                case "redirect":
                    button.Redirect = value;
                    break;
                case "autoclick":
                    button.Autoclick = value;
                    break;
            }
        }
    }
}
