/*
 * Builds an in-memory registry of model definitions from a JSON-with-comments file in a config
 * directory, then lays caller-supplied models on top. Load picks the root and reads the text;
 * LoadContent strips comments and trailing commas and parses it; LoadProvider turns each model
 * entry into a ModelDefinition that inherits its provider's baseUrl, api, apiKey and headers.
 * String options may reference variables, looked up in the caller's dictionary first and then the
 * process environment, with empty values treated as unset. Every definition passes through Upsert,
 * so one provider/id pair is held at most once and the latest entry wins. Resolve then looks
 * definitions up by provider and id.
 */
using System.Text.Json;
using MiniAgent.Types;

namespace MiniAgent.Providers;

/// <summary>
/// Loads the model registry from <c>models.json</c> under the config root (<c>~/.mini</c> by default,
/// overridden by the <c>MINI_AGENT_DIR</c> variable).
/// </summary>
public class MiniAgentConfig
{
    public const string RootVariableName = "MINI_AGENT_DIR";
    public const string ProviderFallbackVariableName = "MINI_PROVIDER";

    private const string ConfigFileName = "models.json";

    /// <summary>
    /// Kept in insertion order, except that Upsert moves a replaced entry to the end; ProviderIds
    /// derives its order from this list.
    /// </summary>
    private readonly List<ModelDefinition> models = [];

    /// <summary>
    /// Instances are only built by Load, so models is always filled through Upsert.
    /// </summary>
    private MiniAgentConfig()
    {
    }

    /// <summary>
    /// Exposes the live list as a read-only view, so later upserts during loading show through it.
    /// </summary>
    public IReadOnlyList<ModelDefinition> Models => models;

    /// <summary>Provider ids in insertion order, deduplicated.</summary>
    public IReadOnlyList<string> ProviderIds => models.Select(model => model.Provider).Distinct().ToList();

    /// <summary>
    /// The config root directory: the <c>MINI_AGENT_DIR</c> variable resolved against the
    /// caller-supplied <paramref name="variables"/> snapshot then the process environment, else
    /// <c>~/.mini</c> under the user's home directory.
    /// </summary>
    public static string ResolveRoot(IReadOnlyDictionary<string, string>? variables = null)
    {
        var value = LookupVariable(variables, RootVariableName);
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }

        // e.g. with a home directory of /home/u and no variable set, the root is /home/u/.mini.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mini");
    }

    /// <summary>
    /// Loads the registry: <c>models.json</c> from the config root (<c>~/.mini</c> by default;
    /// <paramref name="rootDirectory"/> overrides the root lookup), then
    /// <paramref name="programmaticModels"/> on top.
    /// </summary>
    /// <param name="variables">
    /// Explicit variable values, consulted before the process environment for <c>${NAME}</c> and
    /// <c>$NAME</c> references. A variable set but empty in <paramref name="variables"/> counts as
    /// unset and falls through to the process environment.
    /// </param>
    public static MiniAgentConfig Load(
        IReadOnlyDictionary<string, string>? variables = null,
        IReadOnlyList<ModelDefinition>? programmaticModels = null,
        string? rootDirectory = null)
    {
        var config = new MiniAgentConfig();
        // An explicit rootDirectory skips the variable lookup entirely; an empty string counts as
        // not given.
        var root = string.IsNullOrEmpty(rootDirectory) ? ResolveRoot(variables) : rootDirectory;
        var path = Path.Combine(root, ConfigFileName);
        // A missing file is not an error: the registry then holds only the programmatic models.
        if (!File.Exists(path))
        {
            return AddProgrammatic(config, programmaticModels);
        }

        string content;
        try
        {
            content = File.ReadAllText(path);
        }
        catch (Exception error)
        {
            // Read failures such as permission errors are rethrown with the file path, keeping the
            // original exception as the inner one.
            throw new InvalidOperationException("Failed to load models.json: " + error.Message + "\n\nFile: " + path, error);
        }

        config.LoadContent(content, path, variables);
        // Programmatic models are applied last, so they replace any file entry with the same
        // provider and id.
        return AddProgrammatic(config, programmaticModels);
    }

    private static MiniAgentConfig AddProgrammatic(MiniAgentConfig config, IReadOnlyList<ModelDefinition>? programmaticModels)
    {
        if (programmaticModels is not null)
        {
            foreach (var model in programmaticModels)
            {
                config.Upsert(model);
            }
        }
        return config;
    }

    /// <summary>Resolves a provider/modelId pair to its definition, throwing when unknown.</summary>
    public ModelDefinition Resolve(string provider, string modelId)
    {
        // A provider that exists but lacks the model gets the specific message; a provider with
        // no registered models at all falls through to the generic unknown-provider message.
        var providerExists = false;
        // Linear scan; Upsert guarantees at most one entry per provider/id pair, so the first
        // match is the only one.
        foreach (var model in models)
        {
            if (model.Provider != provider)
            {
                continue;
            }

            providerExists = true;
            if (model.Id == modelId)
            {
                return model;
            }
        }

        // e.g. with only a/m1 registered, Resolve("a", "m2") reports "Unknown model: a/m2", while
        // Resolve("b", "x") reports "Unknown provider: b (model: x)".
        throw new InvalidOperationException(providerExists
            ? "Unknown model: " + provider + "/" + modelId
            : $"Unknown provider: {provider} (model: {modelId})");
    }

    /// <summary>Resolves a parsed model pattern to its definition, throwing when unknown.</summary>
    public ModelDefinition Resolve(ModelPattern pattern) => Resolve(pattern.Provider, pattern.ModelId);

    #region Loading

    private void LoadContent(string content, string path, IReadOnlyDictionary<string, string>? variables)
    {
        JsonDocument document;
        try
        {
            // Comments and trailing commas are already stripped, so the parser runs in strict
            // mode; block comments are not stripped and still fail to parse because
            // JsonDocumentOptions rejects comments by default.
            document = JsonDocument.Parse(NormalizeJsonc(content), new JsonDocumentOptions { AllowTrailingCommas = false });
        }
        catch (JsonException error)
        {
            throw new InvalidOperationException("Failed to parse models.json: " + error.Message + "\n\nFile: " + path, error);
        }
        // Disposing returns the document's pooled buffers; every value needed is copied into
        // strings and numbers before this block ends.
        using (document)
        {
            var root = document.RootElement;
            // The top level must be an object with a "providers" object; any other top-level keys
            // are ignored.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("providers", out var providers) || providers.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("Invalid models.json schema: providers object required.\n\nFile: " + path);
            }

            // Providers are loaded in document order, which sets the initial order of models and
            // ProviderIds.
            foreach (var providerProperty in providers.EnumerateObject())
            {
                LoadProvider(providerProperty, path, variables);
            }
        }
    }

    private void LoadProvider(
        JsonProperty providerProperty,
        string path,
        IReadOnlyDictionary<string, string>? variables)
    {
        var id = providerProperty.Name;
        var element = providerProperty.Value;
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw InvalidSchema(path, "providers." + id, "provider must be an object");
        }

        var providerLocation = "providers." + id;
        // Provider-level values act as defaults that each model entry may override.
        var baseUrl = GetString(element, "baseUrl");
        var api = GetString(element, "api");
        // The apiKey is expanded once per provider before the models are checked, so an unset
        // variable it references throws even when the provider lists no models.
        var apiKey = ResolveOptionalString(GetString(element, "apiKey"), "apiKey of provider " + id, variables);
        var providerHeaders = ReadHeaders(element, providerLocation, variables);
        // A provider without a "models" array adds nothing and is not an error; its settings are
        // discarded.
        if (!element.TryGetProperty("models", out var modelsElement) || modelsElement.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var index = 0;
        foreach (var modelElement in modelsElement.EnumerateArray())
        {
            // Builds a path such as providers.openai.models[2] for schema error messages.
            var location = $"{providerLocation}.models[{index}]";
            if (modelElement.ValueKind != JsonValueKind.Object)
            {
                throw InvalidSchema(path, location, "model must be an object");
            }

            var modelId = GetString(modelElement, "id");
            // A missing, non-string or empty id is rejected, because the id is half of the key
            // used by Upsert and Resolve.
            if (string.IsNullOrEmpty(modelId))
            {
                throw InvalidSchema(path, location + ".id", "required");
            }

            // Model-level name, api and baseUrl override the provider's, with name falling back to
            // the id; the apiKey comes only from the provider.
            var model = new ModelDefinition
            {
                Id = modelId,
                Name = GetString(modelElement, "name") ?? modelId,
                Api = GetString(modelElement, "api") ?? api,
                Provider = id,
                BaseUrl = GetString(modelElement, "baseUrl") ?? baseUrl,
                ApiKey = apiKey,
                Reasoning = GetBoolean(modelElement, "reasoning") ?? false,
                ThinkingLevelMap = ReadThinkingLevelMap(modelElement),
                Cost = ReadCost(modelElement),
                Headers = MergeHeaders(providerHeaders, ReadHeaders(modelElement, location, variables)),
            };
            // contextWindow and maxTokens are assigned only when present as 32-bit integers;
            // otherwise the definition keeps its initial values.
            if (TryGetInt32(modelElement, "contextWindow", out var contextWindow))
            {
                model.ContextWindow = contextWindow;
            }
            if (TryGetInt32(modelElement, "maxTokens", out var maxTokens))
            {
                model.MaxTokens = maxTokens;
            }
            // A repeated id later in the same provider replaces the earlier entry.
            Upsert(model);
            // Non-object entries throw before this point, so index always matches the array
            // position used in error locations.
            index++;
        }
    }

    private static Dictionary<string, string>? ReadHeaders(
        JsonElement element,
        string description,
        IReadOnlyDictionary<string, string>? variables)
    {
        if (!element.TryGetProperty("headers", out var headersElement) || headersElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var headers = new Dictionary<string, string>();
        foreach (var header in headersElement.EnumerateObject())
        {
            // Non-string header values are skipped silently rather than rejected.
            if (header.Value.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var resolved = ResolveOptionalString(header.Value.GetString(), description + " header \"" + header.Name + "\"", variables);
            if (resolved is not null)
            {
                headers[header.Name] = resolved;
            }
        }
        // Returning null when nothing was collected lets MergeHeaders pass the other side through
        // unchanged.
        return headers.Count > 0 ? headers : null;
    }

    /// <summary>
    /// When either side is null the other dictionary is returned as is, so models without their own
    /// headers share the provider's dictionary instance.
    /// </summary>
    private static Dictionary<string, string>? MergeHeaders(Dictionary<string, string>? providerHeaders, Dictionary<string, string>? modelHeaders)
    {
        if (providerHeaders is null)
        {
            return modelHeaders;
        }
        if (modelHeaders is null)
        {
            return providerHeaders;
        }
        // The copy leaves the shared provider dictionary untouched; model values win on conflicts,
        // e.g. provider {A:1, B:2} with model {B:3} gives {A:1, B:3}, with keys compared
        // case-sensitively.
        var merged = new Dictionary<string, string>(providerHeaders);
        foreach (var (key, value) in modelHeaders)
        {
            merged[key] = value;
        }
        return merged;
    }

    private static Dictionary<ModelThinkingLevel, string?>? ReadThinkingLevelMap(JsonElement element)
    {
        if (!element.TryGetProperty("thinkingLevelMap", out var mapElement) || mapElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        Dictionary<ModelThinkingLevel, string?>? map = null;
        foreach (var entry in mapElement.EnumerateObject())
        {
            // Level names match case-insensitively; non-string values and names that are not
            // levels are skipped.
            if (entry.Value.ValueKind == JsonValueKind.String && Enum.TryParse<ModelThinkingLevel>(entry.Name, true, out var level))
            {
                // Created lazily, so a map with no usable entries yields null rather than an empty
                // dictionary.
                map ??= [];
                map[level] = entry.Value.GetString();
            }
        }
        return map;
    }

    private static ModelCost ReadCost(JsonElement element)
    {
        // Always returns an instance, so a model without "cost" carries zero rates instead of
        // null.
        var cost = new ModelCost();
        if (element.TryGetProperty("cost", out var costElement) && costElement.ValueKind == JsonValueKind.Object)
        {
            cost.Input = GetDouble(costElement, "input") ?? 0;
            cost.Output = GetDouble(costElement, "output") ?? 0;
            cost.CacheRead = GetDouble(costElement, "cacheRead") ?? 0;
            cost.CacheWrite = GetDouble(costElement, "cacheWrite") ?? 0;
        }
        return cost;
    }

    private void Upsert(ModelDefinition model)
    {
        // Remove then add, so a replacement lands at the end of the list instead of in the old
        // slot.
        models.RemoveAll(existing => existing.Provider == model.Provider && existing.Id == model.Id);
        models.Add(model);
    }

    /// <summary>
    /// Expands <c>${NAME}</c> and <c>$NAME</c> references in <c>models.json</c> option values.
    /// <paramref name="variables"/> is consulted before the process environment; <c>$$</c> yields a
    /// literal dollar. Unset variables throw, naming every such variable once.
    /// </summary>
    private static string? ResolveOptionalString(
        string? value,
        string description,
        IReadOnlyDictionary<string, string>? variables)
    {
        // Values without a '$', including null and empty, come back unchanged with no lookups.
        if (string.IsNullOrEmpty(value) || value.IndexOf('$') < 0)
        {
            return value;
        }

        var resolved = new System.Text.StringBuilder(value.Length);
        var missing = new List<string>();
        var index = 0;
        while (index < value.Length)
        {
            // Copies text between references verbatim; each pass handles one '$' and advances
            // index past what it consumed.
            var dollar = value.IndexOf('$', index);
            if (dollar < 0)
            {
                resolved.Append(value, index, value.Length - index);
                break;
            }
            resolved.Append(value, index, dollar - index);
            // '\0' marks a '$' at the very end, which then falls through to the literal case
            // below.
            var next = dollar + 1 < value.Length ? value[dollar + 1] : '\0';
            if (next == '$')
            {
                resolved.Append('$');
                // Skips both characters, so "$$HOME" yields "$HOME" rather than expanding HOME.
                index = dollar + 2;
                continue;
            }
            if (next == '{')
            {
                var close = value.IndexOf('}', dollar + 2);
                // An unclosed "${" is kept literally: for "a${B" the '$' is appended and the next
                // pass copies "{B" as plain text.
                if (close < 0)
                {
                    resolved.Append('$');
                    index = dollar + 1;
                    continue;
                }
                var name = value.Substring(dollar + 2, close - dollar - 2);
                if (IsVariableName(name))
                {
                    AppendVariable(resolved, missing, name, variables);
                }
                else
                {
                    // Braced text that is not a valid name, such as "${1X}", is copied whole,
                    // braces included.
                    resolved.Append(value, dollar, close - dollar + 1);
                }
                index = close + 1;
                continue;
            }
            // A bare reference takes the longest run of name characters, so "$HOME/x" expands HOME
            // and keeps "/x".
            var length = VariableNameLength(value, dollar + 1);
            if (length > 0)
            {
                AppendVariable(resolved, missing, value.Substring(dollar + 1, length), variables);
                index = dollar + 1 + length;
            }
            else
            {
                // A '$' not followed by a name, as in "$5", stays literal.
                resolved.Append('$');
                index = dollar + 1;
            }
        }
        // All references are scanned before throwing, so e.g. "${A}-$B" with both unset reports
        // "A, B" in one message.
        if (missing.Count > 0)
        {
            throw new InvalidOperationException(missing.Count == 1
                ? "Failed to resolve " + description + " from environment variable: " + missing[0]
                : "Failed to resolve " + description + " from environment variables: " + string.Join(", ", missing));
        }
        return resolved.ToString();
    }

    private static void AppendVariable(
        System.Text.StringBuilder resolved,
        List<string> missing,
        string name,
        IReadOnlyDictionary<string, string>? variables)
    {
        var value = LookupVariable(variables, name);
        if (value is not null)
        {
            resolved.Append(value);
        }
        else if (!missing.Contains(name))
        {
            missing.Add(name);
        }
    }

    /// <summary>Reads a variable, consulting the caller snapshot then the process environment; empty counts as unset.</summary>
    private static string? LookupVariable(IReadOnlyDictionary<string, string>? variables, string name)
    {
        // An empty caller value falls through to the environment rather than overriding it.
        if (variables is not null && variables.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value))
        {
            return value;
        }
        var environmentValue = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(environmentValue) ? null : environmentValue;
    }

    /// <summary>
    /// Braced names must consist entirely of name characters, e.g. "A_1" qualifies but "A-1" does
    /// not.
    /// </summary>
    private static bool IsVariableName(string name) =>
        name.Length > 0 && VariableNameLength(name, 0) == name.Length;

    private static int VariableNameLength(string text, int start)
    {
        // Names start with a letter or underscore; char.IsLetter also accepts non-ASCII letters.
        if (start >= text.Length || !(char.IsLetter(text[start]) || text[start] == '_'))
        {
            return 0;
        }
        var index = start + 1;
        while (index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] == '_'))
        {
            index++;
        }
        return index - start;
    }

    /// <summary>
    /// Tolerates a UTF-8 byte order mark, <c>//</c> comments outside string literals and trailing
    /// commas before <c>]</c>/<c>}</c>; line structure is preserved so parse-error line numbers
    /// still point at the original text.
    /// </summary>
    private static string NormalizeJsonc(string content) => StripTrailingCommas(StripLineComments(content.TrimStart('\uFEFF')));

    private static string StripLineComments(string text)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var ch = text[index];
            if (ch == '"')
            {
                var end = FindStringLiteralEnd(text, index);
                builder.Append(text, index, end - index + 1);
                index = end + 1;
            }
            else if (ch == '/' && index + 1 < text.Length && text[index + 1] == '/')
            {
                // Stops at the newline without consuming it, so the following line stays separate.
                while (index < text.Length && text[index] != '\n')
                {
                    index++;
                }
            }
            else
            {
                builder.Append(ch);
                index++;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Runs after comment stripping, so "[1, // x\n]" first becomes "[1, \n]" and then "[1 \n]";
    /// only the comma is dropped and the whitespace stays.
    /// </summary>
    private static string StripTrailingCommas(string text)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var ch = text[index];
            if (ch == '"')
            {
                // Commas inside string literals are never touched.
                var end = FindStringLiteralEnd(text, index);
                builder.Append(text, index, end - index + 1);
                index = end + 1;
                continue;
            }
            if (ch == ',')
            {
                var next = index + 1;
                while (next < text.Length && char.IsWhiteSpace(text[next]))
                {
                    next++;
                }
                if (next < text.Length && (text[next] == '}' || text[next] == ']'))
                {
                    index++;
                    continue;
                }
            }
            builder.Append(ch);
            index++;
        }
        return builder.ToString();
    }

    /// <summary>Index of the closing quote of the string literal starting at start; text.Length - 1 when unterminated.</summary>
    private static int FindStringLiteralEnd(string text, int start)
    {
        var i = start + 1;
        while (i < text.Length)
        {
            if (text[i] == '\\')
            {
                // Skipping two characters keeps an escaped quote from ending the literal.
                i += 2;
                continue;
            }
            if (text[i] == '"')
            {
                return i;
            }
            i++;
        }
        // An unterminated literal extends to the end, so callers copy the rest of the text and
        // their loops end.
        return text.Length - 1;
    }

    private static InvalidOperationException InvalidSchema(string path, string location, string message)
    {
        return new InvalidOperationException($"Invalid models.json schema:\n  - {location}: {message}\n\nFile: {path}");
    }

    private static string? GetString(JsonElement element, string name) => JsonValues.GetString(element, name);

    private static bool? GetBoolean(JsonElement element, string name)
    {
        // Only JSON true and false count; a string like "true" yields null, which makes reasoning
        // default to false.
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var property)
            && (property.ValueKind == JsonValueKind.True || property.ValueKind == JsonValueKind.False)
            ? property.GetBoolean()
            : null;
    }

    private static bool TryGetInt32(JsonElement element, string name, out int value)
    {
        // Fractional or out-of-range numbers, such as 8192.5, fail TryGetInt32 and leave the
        // model's value unset.
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt32(out value))
        {
            return true;
        }
        value = 0;
        return false;
    }

    private static double? GetDouble(JsonElement element, string name)
    {
        // Any JSON number is accepted, and missing cost fields become 0 in ReadCost.
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.Number
                ? property.GetDouble()
                : null;
    }

    #endregion
}
