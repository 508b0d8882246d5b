using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agent.Models;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services
{
    /// <summary>
    /// Service for reading and providing access to provider definitions from providers.yml (schema v2).
    /// Caches the parsed YAML and uses file's last modified time to determine when cache should be
    /// refreshed without requiring an agent restart.
    /// </summary>
    public class ProvidersService
    {
        private readonly string _providersYmlPath;
        private readonly ILogger<ProvidersService> _logger;
        
        // Cached providers.yml content (refreshed when file modified time changes)
        private ProvidersYmlV2? _cachedProviders;
        
        /// <summary>
        /// Error from parsing providers.yml (null if parsing succeeded)
        /// </summary>
        public string? ParseError { get; private set; }
        
        /// <summary>
        /// Validation errors from semantic validation (empty if no validation errors)
        /// </summary>
        public List<string> ValidationErrors { get; private set; } = new();
        
        /// <summary>
        /// Validation warnings from semantic validation (empty if no warnings)
        /// </summary>
        public List<string> ValidationWarnings { get; private set; } = new();
        
        /// <summary>
        /// Time providers.yml was last parsed, compared with the file's last write time in order to
        /// determine whether the cache should be refreshed.
        /// </summary>
        private DateTime _lastReadTime = DateTime.MinValue;

        /// <summary>
        /// Initializes the ProvidersService with the project root and branded file paths.
        /// </summary>
        public ProvidersService(ProjectSettingsService projectSettingsService, ILogger<ProvidersService> logger)
        {
            var projectRoot = projectSettingsService.GetProjectRoot();
            _providersYmlPath = BrandService.GetConfigFilePath(projectRoot, "providers.yml");
            _logger = logger;
        }

        /// <summary>
        /// Gets all providers and harnesses (extracted from the parsed YAML, cached).
        /// Returns v2 DTOs for the API layer.
        /// </summary>
        public ProvidersConfigDtoV2 GetAllProviders()
        {
            var providersYml = GetProvidersYml();

            // The error and warning lists are copied so callers cannot change the service's state;
            // Variables dictionaries in the DTOs are handed over uncopied.
            return new ProvidersConfigDtoV2
            {
                Providers = providersYml.Providers.Select(ConvertToDto).ToList(),
                Harnesses = providersYml.Harnesses.Select(ConvertToDto).ToList(),
                VariableInfo = new Dictionary<string, string>(providersYml.VariableInfo),
                ParseError = ParseError,
                ValidationErrors = new List<string>(ValidationErrors),
                ValidationWarnings = new List<string>(ValidationWarnings)
            };
        }

        /// <summary>
        /// Gets a specific provider by name with its resolved harnesses.
        /// Returns v2 DTO.
        /// </summary>
        public ProviderDtoV2? GetProvider(string providerName)
        {
            var providersYml = GetProvidersYml();
            // The name match is case-insensitive and returns the first match, consistent with the
            // validator treating names that differ only in case as duplicates.
            var provider = providersYml.Providers
                .FirstOrDefault(p => p.Name.Equals(providerName, StringComparison.OrdinalIgnoreCase));

            return provider != null ? ConvertToDto(provider) : null;
        }

        /// <summary>
        /// Gets a specific harness by name.
        /// Returns v2 DTO.
        /// </summary>
        public HarnessDtoV2? GetHarness(string name)
        {
            var providersYml = GetProvidersYml();
            var harness = providersYml.Harnesses
                .FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            return harness != null ? ConvertToDto(harness) : null;
        }

        /// <summary>
        /// Gets the provider display name by matching a base URL to provider variables.
        /// Returns null if no provider matches.
        /// </summary>
        public string? GetDisplayNameForBaseUrl(string baseUrl)
        {
            // Empty or relative URLs yield null without touching the cache or the file.
            if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var queryUri))
            {
                return null;
            }

            var providersYml = GetProvidersYml();

            // Only the host is compared, so scheme, port and path are ignored, and the first
            // provider in file order whose ANTHROPIC_BASE_URL has that host wins.
            foreach (var provider in providersYml.Providers)
            {
                if (provider.Variables != null &&
                    provider.Variables.TryGetValue("ANTHROPIC_BASE_URL", out var providerUrl) &&
                    Uri.TryCreate(providerUrl, UriKind.Absolute, out var providerUri) &&
                    string.Equals(providerUri.Host, queryUri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    return provider.DisplayName;
                }
            }

            return null;
        }

        /// <summary>
        /// Pre-v2 API: the envIndex-th ready-made entry of a provider. In v2 these are the
        /// provider's models: the provider's variables, field defaults, the model value under
        /// modelEnv and the model's own sets. A provider without models has one entry (index 0).
        /// Null for an unknown provider or an index out of range.
        /// </summary>
        public ProviderEnvironment? GetProviderEnvironment(string providerName, int envIndex)
        {
            var provider = GetProvidersYml().Providers
                .FirstOrDefault(p => p.Name.Equals(providerName, StringComparison.OrdinalIgnoreCase));
            var models = provider?.Models ?? new List<ModelOption>();
            if (provider == null || envIndex < 0 || envIndex >= Math.Max(models.Count, 1))
            {
                return null;
            }

            var variables = new Dictionary<string, string>(provider.Variables ?? new Dictionary<string, string>());
            foreach (var field in provider.Fields ?? new List<FieldDefinition>())
            {
                if (!string.IsNullOrEmpty(field.Env) && !string.IsNullOrEmpty(field.Default))
                    variables[field.Env] = field.Default;
            }

            var name = string.IsNullOrEmpty(provider.DisplayName) ? provider.Name : provider.DisplayName;
            if (models.Count > 0)
            {
                var model = models[envIndex];
                if (!string.IsNullOrEmpty(provider.ModelEnv))
                    variables[provider.ModelEnv] = model.Value;
                foreach (var (key, value) in model.Sets ?? new Dictionary<string, string>())
                    variables[key] = value;
                name = string.IsNullOrEmpty(model.Label) ? model.Value : model.Label;
            }

            return new ProviderEnvironment
            {
                Name = name,
                Variables = variables.Select(v => new ProviderVariable { Name = v.Key, Value = v.Value }).ToList()
            };
        }

        /// <summary>
        /// The name itself when models.yml has no entry of that name, else the first free
        /// "name-2", "name-3", ...
        /// </summary>
        public string GetAvailableEnvironmentName(string baseName)
        {
            var existing = new HashSet<string>();
            var modelsYmlPath = Path.Combine(Path.GetDirectoryName(_providersYmlPath)!, "models.yml");
            if (File.Exists(modelsYmlPath))
            {
                var root = new DeserializerBuilder().Build().Deserialize<Dictionary<string, object>>(File.ReadAllText(modelsYmlPath));
                if (root != null && root.TryGetValue("models", out var models) && models is Dictionary<object, object> entries)
                    existing.UnionWith(entries.Keys.Select(k => k.ToString()!));
            }

            var name = baseName;
            for (var n = 2; existing.Contains(name); n++)
            {
                name = $"{baseName}-{n}";
            }
            return name;
        }

        /// <summary>
        /// Gets providers.yml, using cache if file hasn't been modified since last read
        /// </summary>
        private ProvidersYmlV2 GetProvidersYml()
        {
            // Check if file has been modified
            if (_cachedProviders != null && File.Exists(_providersYmlPath))
            {
                // Compares local wall-clock times: LastWriteTime and DateTime.Now are both local,
                // so a clock change or a write landing in the same tick as the read can leave the
                // cache stale until the next modification.
                var fileInfo = new FileInfo(_providersYmlPath);

                // Equal times count as unchanged, so a write stamped exactly at the previous read
                // time is not picked up.
                if (fileInfo.LastWriteTime <= _lastReadTime)
                {
                    // Cache is still valid, return cached data
                    return _cachedProviders;
                }
            }

            // Cache is stale or doesn't exist, reload from disk
            if (!File.Exists(_providersYmlPath))
            {
                _cachedProviders = new ProvidersYmlV2();
                // A missing file resets every status field, so an earlier parse error or warning
                // does not outlive the file; creating it later forces a reload because the cache
                // timestamp is MinValue.
                _lastReadTime = DateTime.MinValue;
                ParseError = null;
                ValidationErrors = new List<string>();
                ValidationWarnings = new List<string>();
                return _cachedProviders;
            }

            try
            {
                var yamlContent = File.ReadAllText(_providersYmlPath);

                var deserializer = new DeserializerBuilder()
                    .WithNamingConvention(CamelCaseNamingConvention.Instance)
                    .IgnoreUnmatchedProperties()
                    .Build();

                // An empty file deserializes to null; falling back to an empty config keeps every
                // caller free of null checks and lets the validator report "No providers defined".
                var providersYml = deserializer.Deserialize<ProvidersYmlV2>(yamlContent) ?? new ProvidersYmlV2();

                _cachedProviders = providersYml;
                // The read time is taken after parsing, not from the file's own write time, so a
                // save that happens between ReadAllText and this line is treated as already read.
                _lastReadTime = DateTime.Now;
                ParseError = null;
                // Run semantic validation
                var validator = new ProvidersYmlValidator();
                // Validation runs only after a successful parse, and its results are cached with
                // the content, so they are recomputed only when the file changes.
                validator.Validate(_cachedProviders);
                // The validator's own lists are taken over by reference; each reload builds a new
                // validator, so a later run never clears these lists.
                ValidationErrors = validator.Errors;
                ValidationWarnings = validator.Warnings;

                return _cachedProviders;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse providers.yml file at {Path}", _providersYmlPath);
                // The full exception text, stack trace included, is exposed to callers rather than
                // only the message.
                ParseError = ex.ToString();
                // On a parse failure the empty config is cached but _lastReadTime is left
                // unchanged, so the file is re-read and re-parsed on every call until it is fixed
                // or removed.
                _cachedProviders = new ProvidersYmlV2();
                ValidationErrors = new List<string>();
                ValidationWarnings = new List<string>();
                return _cachedProviders;
            }
        }

        // ====== DTO Conversion Methods ======

        private static ProviderDtoV2 ConvertToDto(ProviderDefinition provider) =>
            new ProviderDtoV2
            {
                Name = provider.Name,
                DisplayName = provider.DisplayName,
                Description = provider.Description,
                Icon = provider.Icon,
                Color = provider.Color,
                Harnesses = provider.Harnesses?.ToList() ?? new List<string>(),
                ModelEnv = provider.ModelEnv ?? "",
                Models = (provider.Models ?? new List<ModelOption>()).Select(ConvertToDto).ToList(),
                Variables = provider.Variables ?? new Dictionary<string, string>(),
                Fields = (provider.Fields ?? new List<FieldDefinition>()).Select(ConvertToDto).ToList(),
                HarnessOverrides = (provider.HarnessOverrides ?? new Dictionary<string, HarnessOverrideDefinition>())
                    .ToDictionary(kv => kv.Key, kv => new HarnessOverrideDtoV2
                    {
                        Variables = kv.Value?.Variables ?? new Dictionary<string, string>(),
                        FieldDefaults = kv.Value?.FieldDefaults ?? new Dictionary<string, string>()
                    }, StringComparer.OrdinalIgnoreCase)
            };

        private static HarnessDtoV2 ConvertToDto(HarnessDefinition harness) =>
            new HarnessDtoV2
            {
                Name = harness.Name,
                DisplayName = harness.DisplayName,
                Description = harness.Description,
                Icon = harness.Icon,
                Variables = harness.Variables ?? new Dictionary<string, string>(),
                Fields = (harness.Fields ?? new List<FieldDefinition>()).Select(ConvertToDto).ToList()
            };

        private static ModelOptionDtoV2 ConvertToDto(ModelOption model) =>
            new ModelOptionDtoV2
            {
                Value = model.Value,
                Label = model.Label,
                Description = model.Description,
                Sets = model.Sets ?? new Dictionary<string, string>()
            };

        private static FieldDtoV2 ConvertToDto(FieldDefinition field) =>
            new FieldDtoV2
            {
                Name = field.Name,
                Label = field.Label,
                Env = field.Env,
                Type = field.Type,
                Required = field.Required,
                Default = field.Default ?? "",
                Placeholder = field.Placeholder ?? "",
                Description = field.Description ?? "",
                Options = (field.Options ?? new List<SelectOption>()).Select(ConvertToDto).ToList(),
                DefaultFromModel = field.DefaultFromModel
            };

        private static SelectOptionDtoV2 ConvertToDto(SelectOption option) =>
            new SelectOptionDtoV2
            {
                Value = option.Value,
                Label = option.Label,
                Description = option.Description,
                Sets = option.Sets ?? new Dictionary<string, string>()
            };
    }
}
