/*
 * Validates telegram.yml: first the base schema walk, then a lenient typed read for the checks on
 * the tag section. Nicknames must be non-empty, match the allowed characters and be unique.
 * transcriptContextSuffix must contain {path}. Any transcriptsDir key found in the raw lines gives
 * a warning. A missing telegram or tag section is replaced by a default TelegramTagConfig, so the
 * tag checks run against its defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Agent.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for telegram.yml (Telegram bot + nickname tag config).
/// Enforces nickname regex and the {path} suffix token, and warns
/// when a manual tag.transcriptsDir override is present (it is ignored at runtime).
/// </summary>
public class TelegramYmlValidator : YamlConfigValidator, IConfigValidator
{
    /// <summary>
    /// Only tag and tag.nicknames have child schemas. Other listed keys are accepted as plain
    /// values, and keys outside each AllowedKeys set warn during the base walk.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "telegram.yml",
        DocumentationAnchor = "telegramyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "telegram" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["telegram"] = new SchemaNode
                {
                    AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        "enabled", "botToken", "webUrl", "allowedUserIds", "showToolCalls", "showThinking", "tag"
                    },
                    Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["tag"] = new SchemaNode
                        {
                            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                            {
                                "enabled", "nicknames", "matchBotUsername", "caseSensitive",
                                "requireWhitelist", "recordTranscripts", "transcriptContextSuffix",
                                "respondInReply", "transcriptsDir"
                            },
                            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
                            {
                                ["nicknames"] = new SchemaNode { Items = new SchemaNode() }
                            }
                        }
                    }
                }
            }
        }
    };

    /// <summary>
    /// ASCII letters, digits and underscore, at least one character. "bot_1" matches; "bot-1" and
    /// "botté" do not.
    /// </summary>
    private static readonly Regex NicknameRegex = new(@"^[A-Za-z0-9_]+$", RegexOptions.Compiled);

    public TelegramYmlValidator() : base(Schema)
    {
    }

    ConfigValidationResult IConfigValidator.Validate(string projectRoot, string filePath)
    {
        return Validate(projectRoot, filePath);
    }

    public new ConfigValidationResult Validate(string projectRoot, string filePath)
    {
        var result = base.Validate(projectRoot, filePath);
        if (!File.Exists(filePath))
            return result;

        //- Deserialize for semantic validation (lenient, unknown keys ignored)
        TelegramYml config;
        try
        {
            var content = File.ReadAllText(filePath);
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();
            config = deserializer.Deserialize<TelegramYml>(content) ?? new TelegramYml();
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Error: {Schema.ConfigFileName} - Failed to read tag config: {ex.Message}");
            return result;
        }

        var tag = config.Telegram?.Tag ?? new TelegramTagConfig();
        var fileName = Schema.ConfigFileName;
        var docsRef = $"{BrandService.Current.CurrentBrand.FolderName}/README.md#{Schema.DocumentationAnchor}";

        ValidateNicknames(tag, fileName, docsRef, result);

        // Contains here is ordinal and case-sensitive, so "{PATH}" does not satisfy it. A missing
        // or blank suffix is not checked.
        if (!string.IsNullOrWhiteSpace(tag.TranscriptContextSuffix) &&
            !tag.TranscriptContextSuffix!.Contains("{path}"))
        {
            result.Errors.Add($"Error: {fileName} - 'tag.transcriptContextSuffix' must contain the literal {{path}} token (see {docsRef})");
        }

        // Detected from the raw text lines rather than from the deserialized config.
        if (ContainsTranscriptsDirKey(filePath))
        {
            result.Warnings.Add($"Warning: {fileName} - 'tag.transcriptsDir' is ignored: transcript location is fixed to {BrandService.Current.CurrentBrand.FolderName}/tag/{{chatId}} (see {docsRef})");
        }

        return result;
    }

    /// <summary>
    /// Works in two passes: first format errors, then duplicates. Blank entries get an error in the
    /// first pass and are skipped in the second. A nickname that fails the format can still be
    /// reported as a duplicate too.
    /// </summary>
    private static void ValidateNicknames(TelegramTagConfig tag, string fileName, string docsRef, ConfigValidationResult result)
    {
        var nicknames = tag.Nicknames ?? new List<string>();

        foreach (var nickname in nicknames)
        {
            if (string.IsNullOrWhiteSpace(nickname))
            {
                result.Errors.Add($"Error: {fileName} - 'tag.nicknames' contains an empty entry (see {docsRef})");
            }
            else if (!NicknameRegex.IsMatch(nickname))
            {
                result.Errors.Add($"Error: {fileName} - Invalid nickname '{nickname}': must match ^[A-Za-z0-9_]+$ (letters, digits, underscore only — see {docsRef})");
            }
        }

        // With caseSensitive false, "Bob" and "bob" count as a duplicate. With it true, they are
        // distinct.
        var comparer = tag.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        var seen = new HashSet<string>(comparer);
        foreach (var nickname in nicknames)
        {
            if (string.IsNullOrWhiteSpace(nickname))
                continue;
            if (!seen.Add(nickname))
            {
                result.Errors.Add($"Error: {fileName} - Duplicate nickname '{nickname}' in 'tag.nicknames' (see {docsRef})");
            }
        }
    }

    /// <summary>True when a manual tag.transcriptsDir override appears in the file (it is ignored).</summary>
    private static bool ContainsTranscriptsDirKey(string filePath)
    {
        try
        {
            var lines = File.ReadAllLines(filePath);
            foreach (var rawLine in lines)
            {
                var trimmed = rawLine.TrimStart();
                // Matches the key at any indent and under any section, ignoring case. A line
                // starting with "#" or "- " does not match.
                if (trimmed.StartsWith("transcriptsDir", StringComparison.OrdinalIgnoreCase))
                {
                    var rest = trimmed["transcriptsDir".Length..];
                    // The rest must be empty, a colon or whitespace. So "transcriptsDir: x" and
                    // "TranscriptsDir :" match, but "transcriptsDirectory:" does not. IsWhiteSpace
                    // is only reached when rest has a first character.
                    if (rest.Length == 0 || rest[0] == ':' || char.IsWhiteSpace(rest, 0))
                        return true;
                }
            }
        }
        catch
        {
            // Ignore - validator already reports read failures.
        }
        return false;
    }
}
