/*
 * Checks bots.yml in two layers. BotsYmlValidator first runs the shared schema check from its base
 * class. It then walks the raw YAML for unknown per-bot keys and deserializes the file into
 * BotsYml. Finally it applies the per-bot id and field rules and a cross-bot duplicate-token rule
 * from BotsYmlSemantics. All findings go into a single ConfigValidationResult: hard mistakes
 * become errors, while doubtful but possibly intended values, such as an unusual token shape or an
 * unknown model, become warnings.
 */
namespace Agent.Services.Build.Validators;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Agent.Models;

/// <summary>
/// Semantic rules for bots.yml.
/// The "does it look like a real token" shape check is warning-only so env-var references
/// and placeholders are tolerated.
/// </summary>
public static class BotsYmlSemantics
{
    /// <summary>
    /// The list of keys a bot entry may contain. ValidateBotKeys compares keys against it
    /// case-insensitively and prints it, in this order, in each unknown-key error.
    /// </summary>
    public static readonly string[] BotKeys = new[]
    {
        "enabled", "title", "botToken", "model", "skill", "systemPrompt", "botSystemPrompt", "allowedUserIds", "showToolCalls", "showThinking", "webUrl", "chatId"
    };

    /// <summary>
    /// Matches one or more digits, a colon, then letters, digits, underscores or dashes. For
    /// example, "123:abc-DEF" matches, but "abc:123" does not, because the part before the colon
    /// must be digits.
    /// </summary>
    public static readonly Regex TokenShapeRegex =
        new Regex(@"^\d+:[A-Za-z0-9_\-]+$", RegexOptions.Compiled);

    /// <summary>
    /// Any non-empty value starting with "$" counts as a reference. "$BOT_TOKEN" returns true,
    /// while null and "" return false.
    /// </summary>
    public static bool IsEnvVarReference(string? value)
    {
        return !string.IsNullOrEmpty(value) && value.StartsWith("$");
    }

    public static void ValidateBotId(
        string botId,
        string fileName,
        string docsRef,
        List<string> errors)
    {
        // Blank ids fail before the regex runs. Other ids must match the kebab-case pattern shared
        // with tasks.yml.
        if (string.IsNullOrWhiteSpace(botId) || !TasksYmlSemantics.KebabCaseIdRegex.IsMatch(botId))
        {
            errors.Add($"Error: {fileName} - Invalid bot id '{botId}': must be kebab-case (lowercase letters, digits, dashes, e.g. reports-bot) (see {docsRef})");
        }
    }

    public static void ValidateBot(
        string botId,
        BotConfig? bot,
        string fileName,
        string docsRef,
        string projectRoot,
        List<string> errors,
        List<string> warnings)
    {
        // A bot key with no value deserializes to null. It gets one error, and its other fields
        // are not checked.
        if (bot == null)
        {
            errors.Add($"Error: {fileName} - Bot '{botId}' is empty (see {docsRef})");
            return;
        }

        var path = $"bots.{botId}";

        // A missing token is an error. A present token that is neither an env-var reference nor
        // token-shaped only produces a warning.
        if (string.IsNullOrWhiteSpace(bot.BotToken))
        {
            errors.Add($"Error: {fileName} - '{path}.botToken' is required (see {docsRef})");
        }
        else if (!IsEnvVarReference(bot.BotToken) && !TokenShapeRegex.IsMatch(bot.BotToken))
        {
            warnings.Add($"Warning: {fileName} - '{path}.botToken' does not look like a Telegram token (expected 123456:ABC-DEF... or $ENV_VAR) (see {docsRef})");
        }

        if (string.IsNullOrWhiteSpace(bot.Model))
        {
            errors.Add($"Error: {fileName} - '{path}.model' is required (see {docsRef})");
        }
        else if (!TasksYmlSemantics.LoadModelNames(projectRoot).Contains(bot.Model))
        {
            warnings.Add($"Warning: {fileName} - '{path}.model' value '{bot.Model}' is not defined in models.yml (see {docsRef})");
        }

        if (bot.AllowedUserIds != null)
        {
            foreach (var id in bot.AllowedUserIds)
            {
                // Each entry must parse as a long. For example, "12345" passes and "@name" fails.
                if (!long.TryParse(id, out _))
                {
                    errors.Add($"Error: {fileName} - '{path}.allowedUserIds' entry '{id}' is not a numeric Telegram user id (see {docsRef})");
                }
            }
        }

        // Zero is accepted. Only negative chat ids are rejected.
        if (bot.ChatId < 0)
        {
            errors.Add($"Error: {fileName} - '{path}.chatId' must be 0 or a positive chat id (see {docsRef})");
        }
    }

    /// <summary>
    /// Duplicate-token detection runs on the deserialized model rather than each schema node,
    /// so the map has to be walked explicitly once per root.
    /// </summary>
    public static void ValidateDuplicateTokens(BotsYml yml, string fileName, string docsRef, List<string> errors)
    {
        // Keys are tokens and values are the first bot that used each token. The ordinal
        // comparison treats tokens that differ only in case as different. If three bots share one
        // token, two errors result, each naming the first bot.
        var seenTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (botId, bot) in yml.Bots ?? new Dictionary<string, BotConfig>())
        {
            // Blank tokens are skipped here, because ValidateBot already reports them as missing.
            if (bot?.BotToken == null || string.IsNullOrWhiteSpace(bot.BotToken))
            {
                continue;
            }
            if (seenTokens.TryGetValue(bot.BotToken, out var owner))
            {
                errors.Add($"Error: {fileName} - 'bots.{botId}.botToken' is the same token as 'bots.{owner}.botToken': each bot needs its own token (see {docsRef})");
            }
            else
            {
                seenTokens[bot.BotToken] = botId;
            }
        }
    }

    /// <summary>
    /// Detects unknown keys inside each bot entry via a raw YAML document walk. Unlike
    /// IgnoreUnmatchedProperties() this keeps typos from silently disappearing.
    /// </summary>
    public static void ValidateBotKeys(
        string yamlContent,
        string fileName,
        string docsRef,
        List<string> errors)
    {
        Dictionary<string, object>? root;
        try
        {
            // This deserializer leaves out IgnoreUnmatchedProperties and reads into plain
            // dictionaries, so every key in the file survives to be checked.
            var deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
                .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance)
                .Build();
            root = deserializer.Deserialize<Dictionary<string, object>>(yamlContent);
        }
        catch
        {
            // If the YAML does not parse, this check stops without adding anything. The typed read
            // in BotsYmlValidator.Validate reports the parse failure.
            return;
        }

        if (root == null || !TasksYmlSemantics.TryGetMap(root, "bots", out var bots))
        {
            return;
        }

        var allowed = new HashSet<string>(BotKeys, StringComparer.OrdinalIgnoreCase);
        foreach (var (id, raw) in bots)
        {
            var botId = id.ToString() ?? "";
            // Only mapping entries are walked. Null or scalar bot values are left to ValidateBot.
            if (raw is Dictionary<object, object> map)
            {
                foreach (var (key, _) in map)
                {
                    var keyStr = key.ToString() ?? "";
                    if (!allowed.Contains(keyStr))
                    {
                        errors.Add($"Error: {fileName} - Unknown key '{keyStr}' in bot '{botId}': allowed keys are {string.Join(", ", BotKeys)} (see {docsRef})");
                    }
                }
            }
        }
    }
}

/// <summary>
/// Validates bots.yml against its schema, then applies the semantic checks in BotsYmlSemantics.
/// </summary>
public class BotsYmlValidator : YamlConfigValidator, IConfigValidator
{
    /// <summary>
    /// The schema allows only "bots" at the root and gives allowedUserIds inside each bot entry an
    /// Items node. Per-bot key checks are done by ValidateBotKeys.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "bots.yml",
        DocumentationAnchor = "botsyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bots" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["bots"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["allowedUserIds"] = new SchemaNode { Items = new SchemaNode() }
                        }
                    }
                }
            }
        }
    };

    public BotsYmlValidator() : base(Schema) { }

    /// <summary>
    /// Because Validate below hides the base method with `new`, this explicit implementation makes
    /// calls through IConfigValidator reach the bots-specific checks.
    /// </summary>
    ConfigValidationResult IConfigValidator.Validate(string projectRoot, string filePath) => Validate(projectRoot, filePath);

    public new ConfigValidationResult Validate(string projectRoot, string filePath)
    {
        var result = base.Validate(projectRoot, filePath);

        // Without a file, only the base schema result is returned.
        if (!File.Exists(filePath))
        {
            return result;
        }

        var fileName = Schema.ConfigFileName;
        // The docs reference joins the brand folder's README with the schema anchor and is
        // appended to every message below.
        var docsRef = $"{BrandService.Current.CurrentBrand.FolderName}/README.md#{Schema.DocumentationAnchor}";

        // Any exception from the raw key walk is dropped, so the typed checks below still run.
        try
        {
            BotsYmlSemantics.ValidateBotKeys(File.ReadAllText(filePath), fileName, docsRef, result.Errors);
        }
        catch
        {
        }

        Agent.Models.BotsYml yml;
        try
        {
            var content = File.ReadAllText(filePath);
            var deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
                .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();
            // An empty file deserializes to null and is replaced by an empty BotsYml.
            yml = deserializer.Deserialize<Agent.Models.BotsYml>(content) ?? new Agent.Models.BotsYml();
        }
        catch (Exception ex)
        {
            // If the file cannot be read, the method returns the schema result plus this error,
            // and the per-bot checks are skipped.
            result.Errors.Add($"Error: {fileName} - Failed to read bots config: {ex.Message}");
            return result;
        }

        // With no bots section, both the loop and the duplicate check have nothing to do.
        yml.Bots ??= new Dictionary<string, Agent.Models.BotConfig>();

        foreach (var (botId, bot) in yml.Bots)
        {
            BotsYmlSemantics.ValidateBotId(botId, fileName, docsRef, result.Errors);
            BotsYmlSemantics.ValidateBot(botId, bot, fileName, docsRef, projectRoot, result.Errors, result.Warnings);
        }

        // Duplicate tokens are checked once, after all bots, because the rule compares entries
        // with each other.
        BotsYmlSemantics.ValidateDuplicateTokens(yml, fileName, docsRef, result.Errors);

        return result;
    }
}
