using System.Diagnostics;
using System.Text.Json;
using Agent.Models.Analytics;

namespace Agent.Services;

/// <summary>
/// Counts the project's source lines per language with the cloc tool (cloc --json). The result is
/// kept until a refresh is asked for.
/// </summary>
public class SourceCodeStatsService
{
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly ILogger<SourceCodeStatsService> _logger;
    /// <summary>
    /// Serializes callers, so concurrent first requests run cloc once and a refresh waits for any
    /// run in progress.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private SourceCodeStats? _cached;

    public SourceCodeStatsService(ProjectSettingsService projectSettingsService, ILogger<SourceCodeStatsService> logger)
    {
        _projectSettingsService = projectSettingsService;
        _logger = logger;
    }

    public async Task<SourceCodeStats> GetStatsAsync(bool refresh)
    {
        await _lock.WaitAsync();
        try
        {
            // If cloc fails, the exception leaves the previous cached result unchanged.
            if (_cached == null || refresh)
            {
                _cached = await RunClocAsync(_projectSettingsService.GetProjectRoot());
            }
            return _cached;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<SourceCodeStats> RunClocAsync(string projectRoot)
    {
        // cloc must be on PATH. Starting it otherwise throws.
        var psi = new ProcessStartInfo("cloc")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // ArgumentList passes the root as one argument, so spaces in it do not split it.
        psi.ArgumentList.Add("--json");
        psi.ArgumentList.Add("--quiet");
        psi.ArgumentList.Add(projectRoot);

        var stopwatch = Stopwatch.StartNew();
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Could not start cloc");
        // stderr is drained alongside stdout so neither pipe fills up and blocks cloc.
        var stderrTask = process.StandardError.ReadToEndAsync();
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        stopwatch.Stop();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"cloc exited with code {process.ExitCode}: {await stderrTask}");
        }

        // This duration includes process start-up; cloc's own elapsed_seconds replaces it when the
        // header has one.
        var stats = new SourceCodeStats { GeneratedAt = DateTime.UtcNow, DurationSeconds = stopwatch.Elapsed.TotalSeconds };
        // cloc prints nothing when it finds no source files.
        if (string.IsNullOrWhiteSpace(output))
        {
            // Uses the same name cloc gives its totals row.
            stats.Total.Language = "SUM";
            return stats;
        }

        using var doc = JsonDocument.Parse(output);
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            if (property.Name == "header")
            {
                if (property.Value.TryGetProperty("cloc_version", out var version))
                    stats.ClocVersion = version.GetString();
                if (property.Value.TryGetProperty("elapsed_seconds", out var elapsed))
                    stats.DurationSeconds = elapsed.GetDouble();
                continue;
            }

            // A language entry missing any of these fields throws KeyNotFoundException.
            var language = new SourceCodeLanguageStats
            {
                Language = property.Name,
                Files = property.Value.GetProperty("nFiles").GetInt64(),
                Blank = property.Value.GetProperty("blank").GetInt64(),
                Comment = property.Value.GetProperty("comment").GetInt64(),
                Code = property.Value.GetProperty("code").GetInt64()
            };
            // The totals row is kept apart, so Languages holds only real languages.
            if (property.Name == "SUM")
                stats.Total = language;
            else
                stats.Languages.Add(language);
        }

        _logger.LogInformation("cloc counted {Languages} languages, {Code} code lines in {Root}", stats.Languages.Count, stats.Total.Code, projectRoot);
        return stats;
    }
}
