/*
 * Loads the project's deploy.yml with YamlDotNet, caches the parsed result and turns its entries
 * into per-deployment configuration objects for the host OS. GetDeploySettings is the only code
 * that reads the file, and every other public method that needs settings calls it first. Each call
 * re-checks that the file exists and reloads only when its last write time is later than the last
 * successful read. A parse failure is kept as a formatted message plus a timestamp, and is cleared
 * by the next successful load, by deletion of the file or by ClearCache. There are two
 * projections, a flat DeployConfiguration and a typed debug or docker subclass, and both keep only
 * entries whose os matches the current platform.
 */
using System.Text;
using Agent.Services.Deploy.Configurations;

namespace Agent.Services.Deploy;

public class DeploySettingsService(ILogger<DeploySettingsService> logger, ProjectSettingsService projectSettingsService)
{
    /// <summary>
    /// Computed once, when the instance is constructed, from the project root.
    /// </summary>
    private readonly string _deployYmlPath = BrandService.GetConfigFilePath(projectSettingsService.GetProjectRoot(), "deploy.yml");

    /// <summary>
    /// Starts as an empty, non-null object with _lastReadTime at MinValue, so the first call reads
    /// the file because any real write time is later than MinValue.
    /// </summary>
    private DeployYml _cachedSettings = new();
    private DateTime _lastErrorTime = DateTime.MinValue;
    /// <summary>
    /// Set to UTC at each successful parse and exposed through GetLastParsingTime; MinValue means
    /// no successful parse since start, since deletion of the file or since ClearCache.
    /// </summary>
    private DateTime _lastParsingTime = DateTime.MinValue;
    /// <summary>
    /// The file's LastWriteTime at the last successful read, compared in GetDeploySettings to
    /// decide whether the cache is stale.
    /// </summary>
    private DateTime _lastReadTime = DateTime.MinValue;
    /// <summary>
    /// Empty means no outstanding parse failure; HasParsingError tests exactly this.
    /// </summary>
    private string _parsingError = string.Empty;

    public DeployYml GetDeploySettings()
    {
        // A missing file resets both the cache and any stored error, so a re-created file is
        // parsed fresh and no old error is reported.
        if (!File.Exists(_deployYmlPath))
        {
            logger.LogDebug("Deploy.yml file not found at {Path}", _deployYmlPath);

            if (_cachedSettings != null)
            {
                _cachedSettings = null;
                _lastReadTime = DateTime.MinValue;
                _lastParsingTime = DateTime.MinValue;
                logger.LogDebug("Cleared cached deploy settings because deploy.yml file was deleted");
            }

            if (!string.IsNullOrEmpty(_parsingError))
            {
                _parsingError = string.Empty;
                _lastErrorTime = DateTime.MinValue;
            }

            // A fresh empty object is returned rather than the cache, because the cache has just
            // been set to null.
            return new DeployYml();
        }

        var fileInfo = new FileInfo(_deployYmlPath);

        // A cache hit needs a previous successful load and no write since it; for example, a read
        // at 10:00 with the file still stamped 10:00 returns the cached object without touching
        // the disk.
        if (_cachedSettings != null && fileInfo.LastWriteTime <= _lastReadTime)
        {
            return _cachedSettings;
        }

        try
        {
            var yamlContent = File.ReadAllText(_deployYmlPath, Encoding.UTF8);

            // The camelCase convention maps YAML keys such as startSound onto DeployYml
            // properties, and unknown keys are ignored instead of failing the parse.
            var deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
                .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();

            var deploySettings = deserializer.Deserialize<DeployYml>(yamlContent);

            // A null result, such as one from an empty document, is replaced with an empty
            // DeployYml so callers can read Deploy.Count.
            _cachedSettings = deploySettings ?? new DeployYml();
            _lastReadTime = fileInfo.LastWriteTime;
            _lastParsingTime = DateTime.UtcNow;

            if (!string.IsNullOrEmpty(_parsingError))
            {
                _parsingError = string.Empty;
                _lastErrorTime = DateTime.MinValue;
            }

            logger.LogInformation("Loaded deploy settings from {Path}: {DeployCount} deploy configurations",
                _deployYmlPath, _cachedSettings.Deploy.Count);

            return _cachedSettings;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to parse deploy.yml file at {Path}", _deployYmlPath);

            // On failure the cache and _lastReadTime stay as they were, so the next call still
            // sees a newer write time and retries the parse; until then callers get an empty
            // DeployYml, not the last good settings.
            var detailedError = ExtractDetailedParsingError(ex, _deployYmlPath);
            _parsingError = detailedError;
            _lastErrorTime = DateTime.Now;

            return new DeployYml();
        }
    }

    public Dictionary<string, DeployConfiguration> GetDeployConfigurations()
    {
        var yml = GetDeploySettings();
        var configurations = new Dictionary<string, DeployConfiguration>();
        // Only two platform labels exist: Win32NT maps to windows and every other platform to
        // linux, so an entry with any other os value is skipped.
        var currentOs = Environment.OSVersion.Platform == PlatformID.Win32NT ? "windows" : "linux";

        foreach (var kvp in yml.Deploy)
        {
            var deployment = kvp.Value;
            // A missing os defaults to linux, and lowercasing makes the match case-insensitive, so
            // os: Windows matches on a Windows host.
            var deployOs = deployment.Os?.ToLowerInvariant() ?? "linux";

            if (deployOs != currentOs)
            {
                logger.LogDebug("Skipping deployment '{Name}' - OS mismatch (deploy: {DeployOs}, current: {CurrentOs})",
                    kvp.Key, deployOs, currentOs);
                continue;
            }

            // Fields common to both methods are copied here; the switch below fills in the
            // method-specific fields.
            var config = new DeployConfiguration
            {
                Errors = deployment.Errors ?? [],
                Warnings = deployment.Warnings ?? [],
                Timeout = deployment.Timeout,
                StartSound = deployment.StartSound ?? "",
                EndSound = deployment.EndSound ?? "",
                SoundVolume = deployment.SoundVolume
            };

            // A deployment without a method is treated as debug.
            switch (deployment.Method?.ToLowerInvariant() ?? "debug")
            {
                case "debug":
                    config.Path = deployment.Path;
                    config.Command = deployment.Command;
                    config.Delay = deployment.Delay;
                    config.Watch = deployment.Watch;
                    config.Url = deployment.Url;
                    break;

                // Docker entries are folded into the flat shape: the command becomes docker-deploy
                // followed by the image name, and the local source path is both the working path
                // and the watch target.
                case "docker":
                    config.Path = deployment.LocalSourcePath;
                    config.Command = $"docker-deploy {deployment.ImageName}";
                    config.Delay = deployment.Delay;
                    config.Timeout = deployment.Timeout;
                    config.Watch = deployment.LocalSourcePath;
                    break;

                default:
                    logger.LogWarning("Unknown deploy type '{Type}' for deployment '{Name}'",
                        deployment.Method, kvp.Key);
                    // This continue moves on to the next deployment, so an entry with an unknown
                    // method is logged and left out instead of stopping the load.
                    continue;
            }

            // Keys are unique in the source dictionary, so each name is stored at most once.
            configurations[kvp.Key] = config;
            logger.LogDebug("Added deployment '{Name}' for OS {CurrentOs}", kvp.Key, currentOs);
        }

        logger.LogInformation("Loaded {Count} deploy configurations for current OS {CurrentOs}", configurations.Count, currentOs);
        return configurations;
    }

    /// <summary>
    /// Builds the typed counterpart of GetDeployConfigurations, with the same OS filter and the
    /// same debug default, and carries every method-specific field.
    /// </summary>
    public Dictionary<string, DeployTypeConfiguration> GetTypedDeployConfigurations()
    {
        var yml = GetDeploySettings();
        var configurations = new Dictionary<string, DeployTypeConfiguration>();
        var currentOs = Environment.OSVersion.Platform == PlatformID.Win32NT ? "windows" : "linux";

        foreach (var kvp in yml.Deploy)
        {
            var deployment = kvp.Value;
            var deployOs = deployment.Os?.ToLowerInvariant() ?? "linux";

            if (deployOs != currentOs)
            {
                logger.LogDebug("Skipping typed deployment '{Name}' - OS mismatch (deploy: {DeployOs}, current: {CurrentOs})",
                    kvp.Key, deployOs, currentOs);
                continue;
            }

            DeployTypeConfiguration config;

            switch (deployment.Method?.ToLowerInvariant() ?? "debug")
            {
                case "debug":
                    // Env merges the env map with the environment list, and list entries win on
                    // duplicate keys (see MergeEnvironmentVariables).
                    config = new DebugDeployConfiguration
                    {
                        Path = deployment.Path,
                        Command = deployment.Command,
                        Delay = deployment.Delay,
                        Timeout = deployment.Timeout,
                        Watch = deployment.Watch,
                        ShallowCopy = deployment.ShallowCopy,
                        Url = deployment.Url ?? string.Empty,
                        Env = MergeEnvironmentVariables(deployment.Env ?? [], deployment.Environment ?? []),
                        Errors = deployment.Errors ?? [],
                        Warnings = deployment.Warnings ?? []
                    };
                    break;

                case "docker":
                    config = new DockerDeployConfiguration
                    {
                        Host = deployment.Host,
                        Username = deployment.Username,
                        Password = deployment.Password,
                        SshKeyPath = deployment.SshKeyPath,
                        SshPort = deployment.SshPort,
                        ImageName = deployment.ImageName,
                        ContainerName = deployment.ContainerName,
                        DockerfilePath = deployment.DockerfilePath,
                        BuildContext = deployment.BuildContext,
                        BuildArgs = deployment.BuildArgs ?? [],
                        EnvironmentVariables = deployment.EnvironmentVariables ?? [],
                        PortMappings = deployment.PortMappings ?? new Dictionary<string, string>(),
                        VolumeMappings = deployment.VolumeMappings ?? new Dictionary<string, string>(),
                        Networks = deployment.Networks ?? [],
                        Timeout = deployment.Timeout,
                        PullLatestImage = deployment.PullLatestImage,
                        RemoveExistingContainer = deployment.RemoveExistingContainer,
                        HealthCheckPath = deployment.HealthCheckPath,
                        HealthCheckInterval = deployment.HealthCheckInterval,
                        HealthCheckRetries = deployment.HealthCheckRetries,
                        LocalSourcePath = deployment.LocalSourcePath,
                        RemoteWorkDir = deployment.RemoteWorkDir,
                        ExcludePaths = deployment.ExcludePaths ?? [],
                        Errors = deployment.Errors ?? [],
                        Warnings = deployment.Warnings ?? []
                    };
                    break;

                default:
                    // Unlike the flat variant, an unknown method throws here, so one such entry
                    // aborts the whole call, including lookups made through
                    // GetTypedDeployConfiguration.
                    throw new ArgumentException("Unknown deploy type: " + deployment.Method);
            }

            configurations[kvp.Key] = config;
            logger.LogDebug("Added typed deployment '{Name}' for OS {CurrentOs}", kvp.Key, currentOs);
        }

        logger.LogInformation("Loaded {Count} typed deploy configurations for current OS {CurrentOs}", configurations.Count,
            currentOs);
        return configurations;
    }

    /// <summary>
    /// Forces the next GetDeploySettings call to re-read the file whatever its write time, because
    /// a null cache fails the cache-hit check.
    /// </summary>
    public void ClearCache()
    {
        _cachedSettings = null;
        _lastReadTime = DateTime.MinValue;
        _lastParsingTime = DateTime.MinValue;
        _parsingError = string.Empty;
        _lastErrorTime = DateTime.MinValue;
        logger.LogDebug("Cleared deploy settings cache and parsing error");
    }

    /// <summary>
    /// Counts all entries regardless of OS, so it can return true even when GetDeployConfigurations
    /// yields nothing for this host.
    /// </summary>
    public bool HasDeployConfigurations()
    {
        var settings = GetDeploySettings();
        return settings.Deploy.Count > 0;
    }

    /// <summary>
    /// Each lookup rebuilds the full dictionary; a name that is absent or filtered out by OS yields
    /// an empty DeployConfiguration rather than null.
    /// </summary>
    public DeployConfiguration GetDeployConfiguration(string name)
    {
        var configs = GetDeployConfigurations();
        return configs.TryGetValue(name, out var config) ? config : new DeployConfiguration();
    }

    /// <summary>
    /// Returns null when the name is absent or filtered out, since GetValueOrDefault falls back to
    /// default for a reference type.
    /// </summary>
    public DeployTypeConfiguration GetTypedDeployConfiguration(string name)
    {
        var configs = GetTypedDeployConfigurations();
        return configs.GetValueOrDefault(name);
    }

    /// <summary>
    /// Reads the raw entry without the OS filter; unknown names and entries with no method both
    /// report debug.
    /// </summary>
    public string GetDeployType(string name)
    {
        var settings = GetDeploySettings();

        if (settings.Deploy.TryGetValue(name, out var deployment))
        {
            return deployment.Method?.ToLowerInvariant() ?? "debug";
        }

        return "debug";
    }

    /// <summary>
    /// Same lookup as GetDeployType, with linux as the fallback for unknown names and entries with
    /// no os.
    /// </summary>
    public string GetDeployOs(string name)
    {
        var settings = GetDeploySettings();

        if (settings.Deploy.TryGetValue(name, out var deployment))
        {
            return deployment.Os?.ToLowerInvariant() ?? "linux";
        }

        return "linux";
    }

    public string GetParsingError()
    {
        return _parsingError;
    }

    /// <summary>
    /// Local time of the last failure, or MinValue when no error is stored.
    /// </summary>
    public DateTime GetParsingErrorTime()
    {
        return _lastErrorTime;
    }

    public bool HasParsingError()
    {
        return !string.IsNullOrEmpty(_parsingError);
    }

    /// <summary>
    /// Names in the enumeration order of the parsed Deploy dictionary, with no OS filter;
    /// DeploySignalRService uses this order for its list broadcast.
    /// </summary>
    public List<string> GetDeployOrder()
    {
        var settings = GetDeploySettings();

        return settings.Deploy.Keys.ToList();
    }

    public DateTime GetLastParsingTime()
    {
        return _lastParsingTime;
    }

    /// <summary>
    /// Builds a multi-line report: a header, the exception message, inner details when needed,
    /// heuristic hints drawn from the file's text, then fixed YAML advice.
    /// </summary>
    private string ExtractDetailedParsingError(Exception ex, string filePath)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"Failed to parse deploy.yml at {filePath}");

        if (!string.IsNullOrEmpty(ex.Message))
        {
            sb.AppendLine($"Error: {ex.Message}");
        }

        // Inner details are appended only when the outer message has no line reference and the
        // inner message has one.
        if (!ex.Message.Contains("line") && !ex.Message.Contains("Line") && ex.InnerException != null &&
            ex.InnerException.Message.Contains("line"))
        {
            sb.AppendLine($"Details: {ex.InnerException.Message}");
        }

        // Re-reading the file can itself fail; that error is added as text, so the method still
        // returns a report.
        try
        {
            if (File.Exists(filePath))
            {
                var lines = File.ReadAllLines(filePath, Encoding.UTF8);

                sb.AppendLine($"File contains {lines.Length} lines");

                // Only the first line that contains a tab is reported, because the loop breaks on
                // the first match.
                if (ex.Message.Contains("indentation") || ex.Message.Contains("tab"))
                {
                    for (var i = 0; i < lines.Length; i++)
                    {
                        if (lines[i].Contains('\t'))
                        {
                            sb.AppendLine($"Line {i + 1}: Contains tabs - YAML requires spaces for indentation");
                            break;
                        }
                    }
                }

                if (ex.Message.Contains("mapping") || ex.Message.Contains("key"))
                {
                    for (var i = 0; i < lines.Length; i++)
                    {
                        var trimmed = lines[i].Trim();

                        if (!string.IsNullOrEmpty(trimmed) && !trimmed.StartsWith('#'))
                        {
                            // A non-comment line is flagged if it has no colon, or if it ends with
                            // a colon and has no leading dash; for example web: with nested
                            // children is listed, while - name: is not.
                            if (!trimmed.Contains(':') || (trimmed.EndsWith(':') && !trimmed.StartsWith('-')))
                            {
                                sb.AppendLine($"Line {i + 1}: Possibly malformed key-value pair - '{trimmed}'");
                            }
                        }
                    }
                }
            }
        }
        catch (Exception readEx)
        {
            sb.AppendLine($"Could not analyze file content: {readEx.Message}");
        }

        sb.AppendLine();
        sb.AppendLine("Common YAML issues:");
        sb.AppendLine("- Use spaces (not tabs) for indentation");
        sb.AppendLine("- Ensure proper colon (:) syntax after keys");
        sb.AppendLine("- Check for unmatched quotes or brackets");
        sb.AppendLine("- Verify consistent indentation levels");

        // Trim drops the trailing newline left by the last AppendLine.
        return sb.ToString().Trim();
    }

    private Dictionary<string, string> MergeEnvironmentVariables(Dictionary<string, string> envDict, List<string> envList)
    {
        // Starts from a copy of the map, so the caller's dictionary is not modified, then applies
        // the KEY=VALUE list entries on top of it.
        var result = new Dictionary<string, string>(envDict);

        foreach (var envVar in envList)
        {
            // Splitting into at most two parts keeps later equals signs in the value: A=b=c gives
            // key A and value b=c, and both sides are trimmed.
            var parts = envVar.Split('=', 2);

            // Entries without an equals sign are dropped without a log message.
            if (parts.Length == 2)
            {
                result[parts[0].Trim()] = parts[1].Trim();
            }
        }

        return result;
    }
}
