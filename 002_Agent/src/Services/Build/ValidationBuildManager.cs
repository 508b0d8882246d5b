/*
 * Runs one config-file validation on demand and turns its result into status callbacks and three
 * text files. TriggerValidation announces "buildStarted" through the callback, asks
 * ConfigValidationService for a result, and writes that result with SaveBuildResults. It then
 * reports a final status derived from the error and warning counts. IsRunning and LastTrigger give
 * callers the manager's current state. The status callback receives the build name, this manager
 * and a status string, so one handler can serve many managers.
 */
namespace Agent.Services.Build;

using System;
using System.IO;
using System.Text;
using Agent.Models;
using Microsoft.Extensions.Logging;

/// <summary>
/// Build manager wrapper for config validation builds.
/// Delegates to ConfigValidationService and writes results to file.
/// </summary>
public class ValidationBuildManager
{
    private readonly string _name;
    private readonly string _configFileName;
    private readonly ConfigValidationService _validationService;
    private readonly string _projectRoot;
    private readonly Action<string, ValidationBuildManager, string> _onStatusUpdated;
    private readonly ILogger _logger;
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    public string Name => _name;
    public bool IsRunning { get; private set; }
    public DateTime LastTrigger { get; private set; } = DateTime.MinValue;

    public ValidationBuildManager(
        string name,
        string configFileName,
        ConfigValidationService validationService,
        string projectRoot,
        Action<string, ValidationBuildManager, string> onStatusUpdated,
        ILogger logger)
    {
        _name = name;
        _configFileName = configFileName;
        _validationService = validationService;
        _projectRoot = projectRoot;
        _onStatusUpdated = onStatusUpdated;
        _logger = logger;
    }

    /// <summary>
    /// Trigger validation for the config file.
    /// </summary>
    public void TriggerValidation()
    {
        // IsRunning is set before the "buildStarted" callback, so a handler that reads the manager
        // during that callback sees it as running.
        IsRunning = true;
        _onStatusUpdated(_name, this, "buildStarted");

        try
        {
            var result = _validationService.ValidateConfig(_configFileName, _projectRoot);
            SaveBuildResults(result);

            // Errors take precedence over warnings. For example, 1 error and 3 warnings gives
            // "buildFailed", 0 errors and 2 warnings gives "buildCompletedWithWarnings", and
            // neither gives "buildCompleted".
            var status = result.Errors.Count > 0 ? "buildFailed" :
                         result.Warnings.Count > 0 ? "buildCompletedWithWarnings" :
                         "buildCompleted";
            LastTrigger = DateTime.UtcNow;

            _logger.LogInformation("Validation build {Name} completed: {Errors} errors, {Warnings} warnings",
                _name, result.Errors.Count, result.Warnings.Count);

            // IsRunning is cleared before the final callback, so handlers that react to the
            // finished status see the build as no longer running.
            IsRunning = false;
            _onStatusUpdated(_name, this, status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Validation build {Name} failed", _name);
            // A thrown exception is still written to the build files, with the full exception text
            // as RawOutput and its message as a single error, so the files never keep a stale
            // earlier result.
            SaveBuildResults(new ConfigValidationResult { Errors = { $"Validation failed: {ex.Message}" }, RawOutput = ex.ToString() });
            IsRunning = false;
            LastTrigger = DateTime.UtcNow;
            _onStatusUpdated(_name, this, "buildFailed");
        }
    }

    /// <summary>
    /// Save build results to output file.
    /// </summary>
    private void SaveBuildResults(ConfigValidationResult result)
    {
        var buildDir = BrandService.GetConfigFilePath(_projectRoot, "build");
        // Creates the build folder on first use. Every later write goes into it and overwrites the
        // previous run's files.
        Directory.CreateDirectory(buildDir);

        var outputPath = Path.Combine(buildDir, $"{_name}.output.txt");
        File.WriteAllText(outputPath, result.RawOutput, Utf8NoBom);

        var errorsPath = Path.Combine(buildDir, $"{_name}.errors.txt");
        // The first line "N errors" is the shape ChatBuildWatcher.ParseIssueCount reads: a leading
        // integer followed by a word. For example, 2 errors produce "2 errors" followed by each
        // message on its own line, and a clean run writes just "0 errors", which parses to 0.
        var errorsContent = result.Errors.Count > 0
            ? $"{result.Errors.Count} errors\n{string.Join('\n', result.Errors)}"
            : "0 errors";
        File.WriteAllText(errorsPath, errorsContent, Utf8NoBom);

        var warningsPath = Path.Combine(buildDir, $"{_name}.warnings.txt");
        // The warnings file uses the same "N warnings" first line, so its count is parsed the same
        // way.
        var warningsContent = result.Warnings.Count > 0
            ? $"{result.Warnings.Count} warnings\n{string.Join('\n', result.Warnings)}"
            : "0 warnings";
        File.WriteAllText(warningsPath, warningsContent, Utf8NoBom);
    }

    /// <summary>
    /// Returns a BuildConfiguration with display=warnings and autofix=never.
    /// </summary>
    public BuildConfiguration GetBuildConfiguration()
    {
        // Autofix "never" makes ChatBuildWatcher's autofix check skip any build that reports this
        // configuration.
        return new BuildConfiguration
        {
            Display = "warnings",
            Autofix = "never"
        };
    }
}
