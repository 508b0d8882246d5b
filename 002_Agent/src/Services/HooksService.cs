/*
 * Keeps the hook rules from a YAML file in memory and writes them as the hooks section of the
 * Claude local settings. EnsureConfigLoadedAsync rereads the file at most once a minute, or at
 * once after ReloadConfigAsync, and falls back to an empty HooksConfig when the file is missing or
 * cannot be read. CheckToolAsync and the section queries all go through it. SaveConfigAsync writes
 * the YAML, rebuilds the settings JSON, in which deny rules become a curl call back to this
 * server, and then reloads. As a hosted service it loads at start and syncs after the application
 * has started.
 */
using Agent.Models;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services
{
    public class HooksService : IHostedService
    {
        /// <summary>
        /// Resolved once from the project root in the constructor and never resolved again.
        /// </summary>
        private readonly string _configPath;

        private readonly ILogger<HooksService> _logger;
        private readonly SettingsService _settingsService;
        private readonly ClaudeLocalSettingsService _claudeSettings;
        private readonly IServer _server;
        private readonly IHostApplicationLifetime _lifetime;

        /// <summary>
        /// Null until the first load and after ReloadConfigAsync. Every path through
        /// EnsureConfigLoadedAsync sets it.
        /// </summary>
        private HooksConfig? _config;
        /// <summary>
        /// Also set after a failed load, so a broken file is retried at most once a minute.
        /// </summary>
        private DateTime _lastLoaded;

        /// <summary>
        /// The two HooksConfig dictionaries that the section switches below read.
        /// </summary>
        private static readonly string[] SupportedSections = ["PreToolUse", "UserPromptSubmit"];

        /// <summary>
        /// Built once with default settings. The deserializer, by contrast, is built anew on each
        /// load.
        /// </summary>
        private readonly ISerializer _serializer;

        public HooksService(
            ProjectSettingsService projectSettingsService, ILogger<HooksService> logger, SettingsService settingsService, ClaudeLocalSettingsService claudeSettings, IServer server, IHostApplicationLifetime lifetime)
        {
            _logger = logger;
            _settingsService = settingsService;
            _claudeSettings = claudeSettings;
            _server = server;
            _lifetime = lifetime;
            var projectRoot = projectSettingsService.GetProjectRoot();
            _configPath = BrandService.GetConfigFilePath(projectRoot, "hooks.yml");

            _serializer = new SerializerBuilder()
                .Build();
        }

        public async Task EnsureConfigLoadedAsync()
        {
            // A config younger than one minute is reused without touching the disk.
            if (_config != null && (DateTime.UtcNow - _lastLoaded).TotalMinutes < 1)
            {
                return;
            }

            _logger.LogInformation("Loading hooks configuration from: {Path}", _configPath);

            // A missing file gives an empty config. No file is created.
            if (!File.Exists(_configPath))
            {
                _logger.LogDebug("Hooks configuration file not found: {Path}", _configPath);
                _logger.LogDebug("Creating empty configuration");
                _config = new HooksConfig();
                _lastLoaded = DateTime.UtcNow;
                return;
            }

            try
            {
                var yaml = await File.ReadAllTextAsync(_configPath);

                // Unknown YAML keys are ignored instead of failing the load.
                var deserializer = new DeserializerBuilder()
                    .IgnoreUnmatchedProperties()
                    .Build();

                _config = deserializer.Deserialize<HooksConfig>(yaml);
                _lastLoaded = DateTime.UtcNow;

                _logger.LogInformation("Loaded hooks config");
                if (_config.PreToolUse?.Count > 0)
                {
                    _logger.LogInformation("  PreToolUse: {Count} matchers", _config.PreToolUse.Count);
                }
                if (_config.UserPromptSubmit?.Count > 0)
                {
                    _logger.LogInformation("  UserPromptSubmit: {Count} matchers", _config.UserPromptSubmit.Count);
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error leaves an empty config and the file unchanged, so all
                // checks pass until the file is fixed.
                _logger.LogError(ex, "Failed to load hooks configuration");
                _logger.LogError("Error: {Message}", ex.Message);
                _config = new HooksConfig();
                _lastLoaded = DateTime.UtcNow;
            }
        }

        public async Task<HookDefinition?> CheckToolAsync(string toolName, HookRequest request)
        {
            await EnsureConfigLoadedAsync();

            // The dictionary lookup is exact on the tool name.
            if (!_config!.PreToolUse.TryGetValue(toolName, out var hooks))
            {
                return null;
            }

            // Only deny rules are evaluated. Execute rules reach the settings through
            // BuildMatcherHooks and are not checked here.
            foreach (var hook in hooks.Where(h => h.Type == "deny"))
            {
                if (toolName == "Bash")
                {
                    // For Bash, the rule is matched against the "command" entry of the tool input.
                    // With Regex set, the match is a case-insensitive regex; otherwise it is a
                    // case-insensitive substring. For example, pattern "rm -rf" matches "sudo RM
                    // -RF /tmp". A null command never matches a substring rule, but under a regex
                    // it becomes "" and can match a pattern such as ".*".
                    var command = request.ToolInput?.GetValueOrDefault("command")?.ToString();
                    var matches = hook.Regex
                        ? System.Text.RegularExpressions.Regex.IsMatch(command ?? "", hook.Pattern ?? "", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                        : command?.IndexOf(hook.Pattern ?? "", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (matches)
                    {
                        return hook;
                    }
                }
                else if (hook.Pattern == ".*")
                {
                    return hook;
                }
            }

            return null;
        }

        public HooksConfig GetConfig()
        {
            // Blocks the calling thread until the load finishes.
            EnsureConfigLoadedAsync().Wait();
            return _config!;
        }

        public List<string> GetSections()
        {
            return SupportedSections.ToList();
        }

        public List<string> GetMatchersForSection(string sectionName)
        {
            EnsureConfigLoadedAsync().Wait();

            // An unknown section name gives an empty list.
            Dictionary<string, List<HookDefinition>>? dict = sectionName switch
            {
                "PreToolUse" => _config!.PreToolUse,
                "UserPromptSubmit" => _config!.UserPromptSubmit,
                _ => null
            };

            return dict?.Keys.ToList() ?? new List<string>();
        }

        public List<HookDefinition> GetHooksForMatcher(string sectionName, string matcher)
        {
            EnsureConfigLoadedAsync().Wait();

            Dictionary<string, List<HookDefinition>>? dict = sectionName switch
            {
                "PreToolUse" => _config!.PreToolUse,
                "UserPromptSubmit" => _config!.UserPromptSubmit,
                _ => null
            };

            if (dict == null || !dict.TryGetValue(matcher, out var hooks))
            {
                return new List<HookDefinition>();
            }

            // Returns the list held in the loaded config, not a copy.
            return hooks;
        }

        public async Task SaveConfigAsync(HooksConfig config)
        {
            var directory = Path.GetDirectoryName(_configPath);
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The order matters: the YAML is written first, the settings are synced from the
            // config passed in, and then the file is reloaded so _config matches what was written.
            var yaml = _serializer.Serialize(config);
            await File.WriteAllTextAsync(_configPath, yaml);
            _logger.LogInformation("Saved hooks configuration to: {Path}", _configPath);

            await SyncClaudeConfigAsync(config);
            await ReloadConfigAsync();
        }

        private async Task SyncClaudeConfigAsync(HooksConfig config)
        {
            try
            {
                var hooks = BuildHooksJObject(config);

                // "english" is passed only when the setting is true. Otherwise null is passed.
                string? enforceEnglish = await _settingsService.GetBoolSettingAsync("enforceEnglishResponses", false)
                    ? "english"
                    : null;

                await _claudeSettings.UpdateHooksAndLanguageAsync(hooks, enforceEnglish);
            }
            catch (Exception ex)
            {
                // A sync failure is only logged, so SaveConfigAsync still reloads and returns
                // normally.
                _logger.LogError(ex, "Failed to sync Claude configuration");
            }
        }

        /// <summary>
        /// Builds an object with "PreToolUse" and "UserPromptSubmit" arrays. Each element is
        /// {"matcher": ..., "hooks": [{"type": "command", "command": ...}]}.
        /// </summary>
        private JObject BuildHooksJObject(HooksConfig config)
        {
            var hooksConfig = new JObject();
            var hookCommand = GetHookCommand();
            var hooksArray = new JArray();

            foreach (var (matcher, hooks) in config.PreToolUse ?? new Dictionary<string, List<HookDefinition>>())
            {
                var matcherHooks = BuildMatcherHooks(matcher, hooks, hookCommand);
                if (matcherHooks != null)
                {
                    hooksArray.Add(matcherHooks);
                    _logger.LogInformation("  Added PreToolUse hook for: {Matcher}", matcher);
                }
            }

            // This entry is appended even when no PreToolUse rules are configured.
            hooksArray.Add(new JObject
            {
                ["matcher"] = "AskUserQuestion",
                ["hooks"] = new JArray { new JObject { ["type"] = "command", ["command"] = hookCommand } }
            });
            _logger.LogInformation("  Added PreToolUse hook for: AskUserQuestion (resume with answers)");

            hooksConfig["PreToolUse"] = hooksArray;

            var promptSubmitArray = new JArray();
            foreach (var (matcher, hooks) in config.UserPromptSubmit ?? new Dictionary<string, List<HookDefinition>>())
            {
                var matcherHooks = BuildMatcherHooks(matcher, hooks, hookCommand);
                if (matcherHooks != null)
                {
                    promptSubmitArray.Add(matcherHooks);
                    _logger.LogInformation("  Added UserPromptSubmit hook for: {Matcher}", matcher);
                }
            }

            // Always set, even as an empty array.
            hooksConfig["UserPromptSubmit"] = promptSubmitArray;

            return hooksConfig;
        }

        /// <summary>
        /// An execute rule contributes its own command, and a deny rule contributes the shared curl
        /// command. Other types and empty commands are skipped. The set removes duplicates, so two
        /// deny rules plus an execute rule running "lint.sh" produce [curl, lint.sh]. Null means
        /// the matcher is left out entirely.
        /// </summary>
        private JObject? BuildMatcherHooks(string matcher, List<HookDefinition> hooks, string hookCommand)
        {
            var hooksArray = new JArray();
            var addedCommands = new HashSet<string>();

            foreach (var hook in hooks)
            {
                string? command = null;
                if (hook.Type == "execute" && !string.IsNullOrEmpty(hook.Command))
                {
                    command = hook.Command;
                }
                else if (hook.Type == "deny")
                {
                    command = hookCommand;
                }

                if (!string.IsNullOrEmpty(command) && addedCommands.Add(command))
                {
                    hooksArray.Add(new JObject
                    {
                        ["type"] = "command",
                        ["command"] = command
                    });
                }
            }

            if (hooksArray.Count == 0)
            {
                return null;
            }

            var matcherConfig = new JObject
            {
                ["hooks"] = hooksArray
            };

            // The "*" matcher is written without a matcher key.
            if (matcher != "*")
            {
                matcherConfig["matcher"] = matcher;
            }

            return matcherConfig;
        }

        private string GetHookCommand()
        {
            var (scheme, port) = GetBoundEndpoint();
            var basePath = BasePathMiddleware.GetConfiguredBase() ?? "";
            // For https, -k stops curl from rejecting the certificate presented at 127.0.0.1.
            var insecureFlag = scheme == "https" ? " -k" : "";
            return $"curl -s{insecureFlag} --max-time 10 -H \"Content-Type: application/json\" --data-binary @- {scheme}://127.0.0.1:{port}{basePath}/api/hooks/execute";
        }

        /// <summary>
        /// Resolves the address the server is actually bound to, so curl targets the loopback
        /// listener. An http endpoint is preferred when one is bound; otherwise the first bound
        /// address is used.
        /// </summary>
        private (string Scheme, int Port) GetBoundEndpoint()
        {
            // Without the feature, the address list is empty and the default below applies.
            var addresses = _server.Features.Get<IServerAddressesFeature>()?.Addresses
                            ?? Enumerable.Empty<string>();

            string? fallback = null;
            foreach (var address in addresses)
            {
                // Remembers the first address in case no http address exists.
                fallback ??= address;
                if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    return ParseEndpoint(address);
                }
            }

            if (fallback != null)
            {
                var endpoint = ParseEndpoint(fallback);
                _logger.LogInformation("No http endpoint bound, using {Scheme} for hooks", endpoint.Scheme);
                return endpoint;
            }

            // Used when the server reports no addresses at all.
            _logger.LogWarning("No bound server addresses found, defaulting hooks to http://127.0.0.1:5000");
            return ("http", 5000);
        }

        private static (string Scheme, int Port) ParseEndpoint(string address)
        {
            var scheme = address.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "https" : "http";

            var portText = address.Substring(address.LastIndexOf(':') + 1).TrimEnd('/');
            return int.TryParse(portText, out var port) && port > 0 ? (scheme, port) : (scheme, 80);
        }

        public async Task ReloadConfigAsync()
        {
            // Clearing the config bypasses the one-minute window.
            _config = null;
            await EnsureConfigLoadedAsync();
            _logger.LogInformation("Hooks configuration reloaded");
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("HooksService starting - syncing Claude config");

            await EnsureConfigLoadedAsync();

            // The callback runs when ApplicationStarted fires, and it blocks on the sync.
            _lifetime.ApplicationStarted.Register(() =>
            {
                try
                {
                    var config = GetConfig();
                    // When both sections are empty, no sync happens and the existing Claude
                    // settings are left unchanged.
                    if (config.PreToolUse?.Count > 0 || config.UserPromptSubmit?.Count > 0)
                    {
                        SyncClaudeConfigAsync(config).Wait();
                        _logger.LogInformation("Claude config synced on startup");
                    }
                    else
                    {
                        _logger.LogInformation("No hooks configuration found, skipping Claude config sync");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to sync Claude config on startup");
                }
            });
        }

        /// <summary>
        /// Nothing is held that needs stopping.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
