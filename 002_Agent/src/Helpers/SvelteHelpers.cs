/*
 * Converts stored chat messages into the MessageDto shape the client renders. ToMessageDto is the
 * entry point. It takes the assistant text and splits it into agent message blocks when any are
 * found. It then pulls buttons and questions out of the text and fills in role, client message
 * type, tool data and usage figures. The Format helpers produce one-line text for non-assistant
 * content, and the two mapping methods translate stored message types into role and client type
 * strings.
 */
using System.Text.Json.Serialization;
using Agent.Data;
using Agent.DTOs;
using Agent.Models;
using Agent.Services;
using Agent.Services.AgentBackends;
using Agent.Services.Telegram;

namespace Agent.Helpers;

public static class SvelteHelpers {

    /// <summary>
    /// Matching is on the lower-cased type, so "ToolUse" maps like "tooluse". Tool calls count as
    /// assistant turns and tool results as user turns, while null or unknown types fall to
    /// "system".
    /// </summary>
    public static string MapMessageTypeToRole(string? messageType) {
        return messageType?.ToLower() switch {
            "userinput" or "user" => "user",
            "assistant" or "output" or "result" => "assistant",
            "tool" or "tooluse" => "assistant",
            "toolresult" or "toolResult" => "user",
            "usageinfo" or "usage" => "system",
            "session" or "sessioninfo" => "system",
            "error" => "system",
            "permission" or "permissionrequest" => "system",
            _ => "system"
        };
    }

    /// <summary>
    /// Only three types are renamed. Any other value passes through with its original casing, and
    /// null stays null.
    /// </summary>
    public static string MapMessageTypeToClient(string? messageType) {
        return messageType?.ToLower() switch {
            "userinput" => "user-input",
            "error" => "error-message",
            "permissionrequest" => "permission-request",
            _ => messageType
        };
    }

    /// <summary>
    /// Name and input are normalised by ToolCanonicalizer first, so the cases below match canonical
    /// names. A labelled case applies only when its key yields a non-empty string, otherwise it
    /// falls to the bare tool name; e.g. Bash with no command shows "Bash".
    /// </summary>
    public static string FormatToolUseContent(ToolUseContent? content) {
        if (content == null) return "";

        var (toolName, input) = ToolCanonicalizer.Normalize(content.Name, content.Input);

        return toolName switch {
            "Write" when TryGetInput(input, "file_path", out var filePath) => $"Write {filePath}",
            "Edit" when TryGetInput(input, "file_path", out var filePath) => $"Edit {filePath}",
            "MultiEdit" when TryGetInput(input, "file_path", out var filePath) => $"MultiEdit {filePath}",
            "Read" when TryGetInput(input, "file_path", out var filePath) => $"Read {filePath}",
            "List" when TryGetInput(input, out var listPath, "path", "directory", "dir") => $"List {listPath}",
            "Bash" when TryGetInput(input, "command", out var command) => $"Bash {command}",
            "Glob" when TryGetInput(input, "pattern", out var pattern) => $"Glob {pattern}",
            "Grep" when TryGetInput(input, "pattern", out var grepPattern) => $"Grep {grepPattern}",
            "WebSearch" when TryGetInput(input, "query", out var query) => $"Search {query}",
            "WebFetch" when TryGetInput(input, "url", out var url) => $"Fetch {url}",
            "Skill" when TryGetInput(input, "skill", out var skillName) => $"Skill {skillName}",
            "Agent" when TryGetInput(input, "subagent_type", out var subagentType) => $"Agent {subagentType}",
            "TodoWrite" => "Todo",
            "TaskList" or "TaskCreate" or "TaskUpdate" or "TaskGet" => "Task",
            _ => toolName
        };
    }

    private static bool TryGetInput(Dictionary<string, object>? input, string key, out string? value) {
        value = null;
        if (input == null || !input.TryGetValue(key, out var rawValue) || rawValue == null) {
            return false;
        }

        // A JSON string is unwrapped to its text, other JSON values such as numbers or arrays keep
        // their raw JSON text, and non-JSON objects use ToString.
        value = rawValue is System.Text.Json.JsonElement rawJson
            ? rawJson.ValueKind == System.Text.Json.JsonValueKind.String
                ? rawJson.GetString()
                : rawJson.GetRawText()
            : rawValue.ToString();

        // An empty string counts as missing, so the caller's case does not match.
        return !string.IsNullOrEmpty(value);
    }

    /// <summary>
    /// Keys are tried in order and the first non-empty one wins, e.g. List input with both "path"
    /// and "dir" shows the "path" value.
    /// </summary>
    private static bool TryGetInput(Dictionary<string, object>? input, out string? value, params string[] keys) {
        value = null;
        if (input == null || keys == null) {
            return false;
        }

        foreach (var key in keys) {
            if (TryGetInput(input, key, out value)) {
                return true;
            }
        }

        return false;
    }

    public static string FormatUsageInfoContent(UsageInfoContent? content) {
        if (content == null) return "";
        return $"Tokens: {content.InputTokens} input, {content.OutputTokens} output";
    }

    public static string FormatSessionInfoContent(SessionInfoContent? content) {
        if (content == null) return "";
        return $"Session: {content.SessionId} - Tools: {string.Join(", ", content.Tools)}";
    }

    public static string FormatPermissionRequestContent(PermissionRequestContent? content) {
        if (content == null) return "";
        return $"Permission Request: {content.Tool} - {content.Prompt}";
    }

    /// <summary>
    /// Assistant content falls back to Thinking when its text is blank. Unlisted types use
    /// ToString, and null content gives null.
    /// </summary>
    public static string FormatMessageContent(object? content) {
        return content switch {
            UserInputMessageContent userInput => userInput.Text,
            AssistantMessageContent asst => !string.IsNullOrWhiteSpace(asst.Content) ? asst.Content : asst.Thinking,
            ToolUseContent toolUse => FormatToolUseContent(toolUse),
            ToolResultContent res => res.Content,
            ErrorContent err => err.Message,
            UsageInfoContent usage => FormatUsageInfoContent(usage),
            SessionInfoContent session => FormatSessionInfoContent(session),
            PermissionRequestContent perm => FormatPermissionRequestContent(perm),
            _ => content?.ToString()
        };
    }

    public static MessageDto ToMessageDto(ChatMessage m) {
        var rawContent = m.Content is AssistantMessageContent assistantContent
            ? assistantContent.Content
            : null;
        // rawContent is null for any message whose content is not assistant content.
        var (parsedContent, messageBlocks) = AgentMessageParser.Parse(rawContent);

        string? finalContent;
        List<AgentButton>? buttons;
        List<AgentQuestion> questions;
        List<AgentMessageDto>? agentMessageDtos = null;

        // When blocks are found, buttons stay with each block in AgentMessages rather than at
        // message level, and questions come from the tag-stripped parsed content. Otherwise both
        // buttons and questions are extracted from the message itself.
        if (messageBlocks.Count > 0) {
            var (blockContent, blockQuestions) = AgentQuestionParser.Extract(m, AgentButtonParser.StripTags(parsedContent));
            finalContent = blockContent;
            buttons = null;
            questions = blockQuestions;
            agentMessageDtos = BuildAgentMessageDtos(rawContent, messageBlocks);
        }
        else {
            var (contentAfterButtons, extractedButtons) = AgentButtonParser.Extract(m);
            var (remainingContent, remainingQuestions) = AgentQuestionParser.Extract(m, contentAfterButtons);
            finalContent = remainingContent;
            buttons = extractedButtons;
            questions = remainingQuestions;
        }

        // Whitespace-only text becomes empty rather than null, so the FormatMessageContent
        // fallback below runs only when the extracted content is null.
        if (finalContent != null && string.IsNullOrWhiteSpace(finalContent)) {
            finalContent = string.Empty;
        }

        // HasError compares the stored type exactly, while Role and MessageType go through the
        // case-insensitive mappings.
        return new MessageDto {
            Id = m.Id,
            Content = finalContent ?? FormatMessageContent(m.Content),
            Thinking = (m.Content as AssistantMessageContent)?.Thinking,
            Role = MapMessageTypeToRole(m.MessageType),
            Timestamp = m.CreatedAt,
            IsProcessing = false,
            HasError = m.MessageType == "error",
            SessionId = m.SessionId,
            ToolData = m.Content is ToolUseContent toolContent ? BuildCanonicalToolData(toolContent) : null,
            ToolResultData = m.Content is ToolResultContent resultContent ? new ToolResultDataDto {
                Content = resultContent.Content,
                IsError = resultContent.IsError,
                ToolName = ToolCanonicalizer.NormalizeName(resultContent.ToolName),
                ToolUseId = resultContent.ToolUseId
            } : null,
            Buttons = buttons is { Count: > 0 } ? buttons : null,
            Questions = questions.Count > 0 ? questions : null,
            AgentMessages = agentMessageDtos,
            ProcessingTimeMs = m.ProcessingTimeMs,
            Cost = m.Cost,
            InputTokens = m.InputTokens,
            OutputTokens = m.OutputTokens,
            CacheWriteTokens = m.CacheWriteTokens,
            CacheReadTokens = m.CacheReadTokens,
            MessageType = MapMessageTypeToClient(m.MessageType)
        };
    }

    private static List<AgentMessageDto>? BuildAgentMessageDtos(
        string? rawContent,
        System.Collections.Generic.List<AgentMessage> blocks) {
        // Offsets are paired with blocks by position, and a block past the end of the offset list
        // gets 0.
        var buttonOffsets = AgentMessageParser.GetButtonIndexOffsets(rawContent);
        var result = new System.Collections.Generic.List<AgentMessageDto>(blocks.Count);
        for (var i = 0; i < blocks.Count; i++) {
            var block = blocks[i];
            // Attachments whose source is not an http or https URL are marked local.
            result.Add(new AgentMessageDto {
                Html = TelegramMarkdownConverter.ToTelegramHtml(block.Text),
                Plain = block.Text,
                Attachments = block.Attachments.Select(a => new AgentMessageAttachmentDto {
                    Kind = a.Kind == AgentMessageAttachmentKind.Image ? "image" : "file",
                    Src = a.Source,
                    Name = a.FileName,
                    IsLocal = !IsHttpUrl(a.Source)
                }).ToList(),
                Buttons = block.Buttons.Count > 0 ? block.Buttons : null,
                ButtonIndexOffset = i < buttonOffsets.Count ? buttonOffsets[i] : 0
            });
        }
        return result;
    }

    private static bool IsHttpUrl(string? source) {
        return source != null
            && (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tool data carries the canonical name and input, the same normalisation that
    /// FormatToolUseContent shows.
    /// </summary>
    private static ToolDataDto BuildCanonicalToolData(ToolUseContent toolContent) {
        var (name, input) = ToolCanonicalizer.Normalize(toolContent.Name, toolContent.Input);
        return new ToolDataDto {
            Name = name,
            Input = input,
            ToolUseId = toolContent.ToolUseId
        };
    }
}
