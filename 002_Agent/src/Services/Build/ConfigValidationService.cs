namespace Agent.Services.Build;

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using System.Linq;

/// <summary>
/// Service for validating YAML configuration files.
/// Supports schema-based validation with documentation links.
/// </summary>
public class ConfigValidationService
{
    private readonly List<IConfigValidator> _validators;
    private readonly ILogger<ConfigValidationService>? _logger;

    public ConfigValidationService(IEnumerable<IConfigValidator> validators, ILogger<ConfigValidationService>? logger)
    {
        // The list is a snapshot of the validators; the first match wins in ValidateConfig, so
        // their order decides which validator handles a file name.
        _validators = validators.ToList();
        _logger = logger;
    }

    /// <summary>
    /// Validates a specific configuration file by name.
    /// </summary>
    /// <param name="configFileName">Config file name (e.g. "build.yml", "helper.parser").</param>
    /// <param name="projectRoot">The project root directory.</param>
    /// <returns>Validation result.</returns>
    public ConfigValidationResult ValidateConfig(string configFileName, string projectRoot)
    {
        if (string.IsNullOrEmpty(configFileName) || string.IsNullOrEmpty(projectRoot))
        {
            return new ConfigValidationResult();
        }

        // An exact name match (ignoring case) or the "*.parser" wildcard for any .parser file;
        // whichever of these comes first in the list is used.
        var validator = _validators?.FirstOrDefault(v =>
            v.ConfigFileName?.Equals(configFileName, StringComparison.OrdinalIgnoreCase) == true ||
            (v.ConfigFileName == "*.parser" && configFileName.EndsWith(".parser", StringComparison.OrdinalIgnoreCase)));
        if (validator == null)
        {
            return new ConfigValidationResult(); // No validator for this file
        }

        var configDir = BrandService.GetConfigDirectory(projectRoot);
        var fullPath = Path.Combine(configDir, configFileName);
        if (!File.Exists(fullPath))
        {
            // A missing file gives an empty result with no issues, the same as a clean file.
            return new ConfigValidationResult(); // File doesn't exist, skip validation
        }

        try
        {
            // A validator exception becomes one error entry instead of a throw, so the build
            // reports failed and does not crash.
            return validator.Validate(projectRoot, fullPath);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Validation failed for {ConfigFile}", configFileName);
            return new ConfigValidationResult
            {
                Errors = { $"Validation failed: {ex.Message}" }
            };
        }
    }

    /// <summary>
    /// Validates all known configuration files in the project.
    /// Uses config file name as keys.
    /// </summary>
    /// <param name="projectRoot">The project root directory.</param>
    /// <returns>Dictionary mapping config file names to validation results.</returns>
    public Dictionary<string, ConfigValidationResult> ValidateAllConfigs(string projectRoot)
    {
        // Keys ignore case, so names differing only by case share one entry.
        var results = new Dictionary<string, ConfigValidationResult>(StringComparer.OrdinalIgnoreCase);
        var configDir = BrandService.GetConfigDirectory(projectRoot);

        // YAML file validators
        var yamlValidators = _validators.Where(v => v.ConfigFileName != "*.parser");
        // A validator whose file is missing adds no entry, so callers cannot tell "absent" from
        // "not checked".
        foreach (var validator in yamlValidators)
        {
            var fullPath = Path.Combine(configDir, validator.ConfigFileName);
            if (File.Exists(fullPath))
            {
                try
                {
                    results[validator.ConfigFileName] = validator.Validate(projectRoot, fullPath);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Validation failed for {ConfigFile}", validator.ConfigFileName);
                    results[validator.ConfigFileName] = new ConfigValidationResult
                    {
                        Errors = { $"Validation failed: {ex.Message}" }
                    };
                }
            }
        }

        // Parser file validators — scan the config directory for *.parser files
        if (Directory.Exists(configDir))
        {
            var parserFiles = Directory.GetFiles(configDir, "*.parser");
            foreach (var parserFile in parserFiles)
            {
                var fileName = Path.GetFileName(parserFile);
                try
                {
                    // ValidateConfig already catches validator exceptions; this catch only covers
                    // failures outside the validator.
                    results[fileName] = ValidateConfig(fileName, projectRoot);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Validation failed for parser file {ParserFile}", fileName);
                    results[fileName] = new ConfigValidationResult
                    {
                        Errors = { $"Validation failed: {ex.Message}" }
                    };
                }
            }
        }

        return results;
    }
}
