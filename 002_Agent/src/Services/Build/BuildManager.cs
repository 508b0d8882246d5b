/*
 * Runs one configured build, either as a bash command whose stdout and stderr are captured
 * together, or as a prompt handed to ChatBuildService. RunAsync checks and sets IsRunning under
 * _lock so that only one run proceeds at a time, and reports "buildStarted" followed by a final
 * event through the owner's status callback. For command builds the output is filtered by the
 * ignore patterns, classified by BuildParser and then by the build's own patterns, and written to
 * three result files. FileSystemWatchers on watched paths call TriggerAfterDelay, which schedules
 * RunAsync after Delay seconds, and UpdateConfiguration rebuilds those watchers for a new
 * configuration.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Build;

/// <summary>
/// Runs one build of build.yml: its command in a shell (or its prompt through
/// <see cref="ChatBuildService"/>), saves the output, splits it into errors and warnings with
/// <see cref="BuildParser"/> and the build's own patterns, and writes the three result files
/// CFG/build/&lt;name&gt;.{output,errors,warnings}.txt. Watched paths start it after its delay.
/// </summary>
public class BuildManager : IDisposable
{
    /// <summary>
    /// Watch entry meaning "run after a finished chat"; every comparison against it ignores case.
    /// </summary>
    private const string ChatWatch = "chat";
    private readonly string _name;
    private readonly string _projectRoot;
    private readonly BuildParser _buildParser;
    private readonly ChatBuildService _chatBuildService;
    /// <summary>
    /// Decides whether a watch entry names another build. The owner supplies it, so how an entry is
    /// classified follows the owner's current build list.
    /// </summary>
    private readonly Func<string, bool> _isBuildName;
    /// <summary>
    /// Receives the build name, this manager and one of "buildStarted", "buildCompleted",
    /// "buildCompletedWithWarnings" or "buildFailed".
    /// </summary>
    private readonly Action<string, BuildManager, string> _onStatusUpdated;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards the check-and-set of IsRunning at the start of RunAsync.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    private BuildConfiguration _config;
    /// <summary>
    /// Token source of the latest run, replaced on each run; Stop cancels it.
    /// </summary>
    private CancellationTokenSource? _runCancellation;

    public BuildManager(
        string name,
        BuildConfiguration config,
        string projectRoot,
        BuildParser buildParser,
        ChatBuildService chatBuildService,
        Func<string, bool> isBuildName,
        Action<string, BuildManager, string> onStatusUpdated,
        ILogger logger)
    {
        _name = name;
        _config = config;
        _projectRoot = projectRoot;
        _buildParser = buildParser;
        _chatBuildService = chatBuildService;
        _isBuildName = isBuildName;
        _onStatusUpdated = onStatusUpdated;
        _logger = logger;
        // Watchers start here, after all fields are set, because classifying entries needs
        // _isBuildName and _projectRoot.
        StartPathWatchers();
    }

    public string Name => _name;
    public bool IsRunning { get; private set; }
    public bool IsWaitingForDelay { get; private set; }
    /// <summary>
    /// Set both when a run starts and when it ends, so after a run it holds the UTC finish time;
    /// MinValue before any run.
    /// </summary>
    public DateTime LastTrigger { get; private set; } = DateTime.MinValue;

    public BuildConfiguration GetBuildConfiguration() => _config;

    /// <summary>
    /// Takes a reloaded configuration; path watchers follow the new watch list.
    /// </summary>
    public void UpdateConfiguration(BuildConfiguration config)
    {
        // Watchers are stopped before being started again, so watchers on paths from the old list
        // do not linger alongside the new ones.
        _config = config;
        StopPathWatchers();
        StartPathWatchers();
    }

    public void SetWaitingForDelay(bool waiting) => IsWaitingForDelay = waiting;

    public bool IsChatWatch() => GetWatchEntries().Any(w => w.Equals(ChatWatch, StringComparison.OrdinalIgnoreCase));

    public bool HasParentBuildInWatch() => GetParentBuildNames().Count > 0;

    /// <summary>
    /// Entries other than "chat" that the callback recognises, e.g. watch "chat, api, src" with a
    /// build named "api" gives ["api"].
    /// </summary>
    public List<string> GetParentBuildNames() =>
        GetWatchEntries().Where(w => !w.Equals(ChatWatch, StringComparison.OrdinalIgnoreCase) && _isBuildName(w)).ToList();

    /// <summary>
    /// Entries are trimmed and empty ones dropped, so " a , ,b" yields ["a", "b"].
    /// </summary>
    private List<string> GetWatchEntries() =>
        (_config.Watch ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Starts the build after its configured delay, unless it is already waiting or running.
    /// </summary>
    public void TriggerAfterDelay()
    {
        // Repeated file events during the delay collapse into one scheduled run.
        if (IsWaitingForDelay || IsRunning)
        {
            return;
        }

        SetWaitingForDelay(true);
        // A negative Delay is treated as 0, and Delay 5 waits 5000 ms; the run gets no transcript
        // and no parent chat. Failures inside the run are caught in RunAsync.
        _ = Task.Delay(Math.Max(0, _config.Delay) * 1000).ContinueWith(_ => RunAsync(null, null));
    }

    /// <summary>
    /// Cancels a running build, so a following RunAsync starts afresh.
    /// </summary>
    public void Stop()
    {
        // For a command build this makes RunCommandAsync kill the process; a chat build is also
        // cancelled through the chat service.
        _runCancellation?.Cancel();
        if (_config.IsChatBuild)
        {
            _chatBuildService.CancelPromptBuild(_name);
        }
    }

    public async Task RunAsync(string? chatTranscriptPath, int? parentChatId)
    {
        CancellationTokenSource cancellation;
        // The check and the set happen in one locked scope, so two concurrent triggers cannot both
        // start. The waiting flag is cleared even when the trigger is skipped, so a later trigger
        // can schedule again.
        using (_lock.EnterScope())
        {
            IsWaitingForDelay = false;
            if (IsRunning)
            {
                _logger.LogInformation("Build {Name} is already running, trigger skipped", _name);
                return;
            }

            IsRunning = true;
            LastTrigger = DateTime.UtcNow;
            // The local copy keeps this run's token even if a later run replaces the field.
            cancellation = _runCancellation = new CancellationTokenSource();
        }

        var eventType = "buildCompleted";
        // Snapshot, so a reload during the run does not mix old and new values.
        var config = _config;
        try
        {
            // If this callback throws, the catch below records the run as failed.
            _onStatusUpdated(_name, this, "buildStarted");
            if (config.IsChatBuild)
            {
                // Chat builds write no result files here, and their event stays "buildCompleted"
                // unless the call throws.
                await _chatBuildService.ExecutePromptBuildAsync(_name, config, chatTranscriptPath ?? string.Empty, parentChatId, cancellation.Token);
            }
            else
            {
                var output = await RunCommandAsync(config, cancellation.Token);
                var (errors, warnings) = ParseOutput(output, config);
                SaveResults(output, errors, warnings);
                // Errors take precedence over warnings: 0 errors and 3 warnings gives
                // "buildCompletedWithWarnings", while 1 error and 3 warnings gives "buildFailed".
                eventType = errors.Count > 0 ? "buildFailed" : warnings.Count > 0 ? "buildCompletedWithWarnings" : "buildCompleted";
                _logger.LogInformation("Build {Name} completed: {Errors} errors, {Warnings} warnings", _name, errors.Count, warnings.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Build {Name} failed", _name);
            // The full exception text becomes the output file and a single line the error file.
            SaveResults(ex.ToString(), new List<string> { $"Build failed: {ex.Message}" }, new List<string>());
            eventType = "buildFailed";
        }
        finally
        {
            LastTrigger = DateTime.UtcNow;
            // IsRunning is cleared before the final event, so handlers such as the rebuild wait
            // loop and dependent triggers see the build as finished.
            IsRunning = false;
        }

        // This call is outside the try, so an exception from the final callback reaches the caller
        // of RunAsync.
        _onStatusUpdated(_name, this, eventType);
    }

    private async Task<string> RunCommandAsync(BuildConfiguration config, CancellationToken cancellationToken)
    {
        // A relative Path is resolved against the project root; an empty one means the root
        // itself.
        var workingDirectory = Path.GetFullPath(config.Path ?? string.Empty, _projectRoot);
        var startInfo = new ProcessStartInfo
        {
            FileName = "/bin/bash",
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // The command is passed as a single argument to bash -c, so the shell handles pipes,
        // quoting and chained commands.
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(config.Command);

        var output = new StringBuilder();
        using var process = new Process { StartInfo = startInfo };
        // The two streams raise events on separate threads, so both append to one buffer under its
        // lock; the order of interleaved lines is only approximate.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };

        _logger.LogInformation("Build {Name}: running '{Command}' in {Directory}", _name, config.Command, workingDirectory);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // A timeout of 0 (unset) lets the command run until it ends.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (config.Timeout > 0)
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(config.Timeout));
        }

        try
        {
            // Throws OperationCanceledException on Stop or when the timeout fires.
            await process.WaitForExitAsync(timeout.Token);
            await process.WaitForExitAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The whole tree is killed because bash may have started child processes.
                process.Kill(entireProcessTree: true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to kill build {Name}", _name);
            }

            lock (output)
            {
                // The outer token is set only by Stop; otherwise the linked source fired from the
                // timeout, e.g. Timeout 30 appends "Build timed out after 30s".
                output.AppendLine(cancellationToken.IsCancellationRequested
                    ? "Build cancelled"
                    : $"Build timed out after {config.Timeout}s");
            }
        }

        // Read under the lock because the stream handlers may still be appending.
        lock (output)
        {
            return output.ToString();
        }
    }

    /// <summary>
    /// Lines matching an <c>ignore</c> pattern are dropped; the rest go through build.parser, and lines
    /// it left unclassified are checked against the build's own <c>errors</c> and <c>warnings</c> patterns.
    /// </summary>
    private (List<string> Errors, List<string> Warnings) ParseOutput(string output, BuildConfiguration config)
    {
        // Empty patterns are skipped. Ignore patterns match raw lines, before any replacement, and
        // a line is kept only if none of them match.
        var ignore = config.Ignore.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => new Regex(p)).ToList();
        var lines = output.Split('\n').Where(l => !ignore.Any(r => r.IsMatch(l))).ToList();
        // BuildParser applies the replacements and its parser rules to the kept text.
        var (errors, warnings) = _buildParser.ParseOutput(string.Join('\n', lines), config.Replacements);

        var errorPatterns = config.Errors.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => new Regex(p)).ToList();
        var warningPatterns = config.Warnings.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => new Regex(p)).ToList();
        if (errorPatterns.Count > 0 || warningPatterns.Count > 0)
        {
            // Own patterns see trimmed lines without replacements, while the skip check compares
            // with BuildParser's trimmed, replaced lines. An identical line seen a second time is
            // skipped once the first has been added, and an error match wins over a warning match.
            foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                if (errors.Contains(line) || warnings.Contains(line))
                    continue;
                if (errorPatterns.Any(r => r.IsMatch(line)))
                    errors.Add(line);
                else if (warningPatterns.Any(r => r.IsMatch(line)))
                    warnings.Add(line);
            }
        }

        return (errors, warnings);
    }

    private void SaveResults(string output, List<string> errors, List<string> warnings)
    {
        // Results go to the brand config "build" folder, which is created if missing.
        var buildDir = BrandService.GetConfigFilePath(_projectRoot, "build");
        Directory.CreateDirectory(buildDir);
        File.WriteAllText(Path.Combine(buildDir, $"{_name}.output.txt"), output, Encoding.UTF8);
        // Format: with two errors the file is "2 errors\n<line1>\n<line2>"; with none it is just
        // "0 errors".
        File.WriteAllText(Path.Combine(buildDir, $"{_name}.errors.txt"),
            errors.Count > 0 ? $"{errors.Count} errors\n{string.Join('\n', errors)}" : "0 errors", Encoding.UTF8);
        File.WriteAllText(Path.Combine(buildDir, $"{_name}.warnings.txt"),
            warnings.Count > 0 ? $"{warnings.Count} warnings\n{string.Join('\n', warnings)}" : "0 warnings", Encoding.UTF8);
    }

    /// <summary>
    /// Watch entries that are neither "chat" nor a build name are paths under the project root;
    /// a change there (outside the brand config folder, where results are written) starts the build.
    /// </summary>
    private void StartPathWatchers()
    {
        // Changes under this folder are ignored, because results written there would otherwise
        // retrigger the build.
        var configDir = BrandService.GetConfigDirectory(_projectRoot);
        foreach (var entry in GetWatchEntries())
        {
            if (entry.Equals(ChatWatch, StringComparison.OrdinalIgnoreCase) || _isBuildName(entry))
            {
                continue;
            }

            var fullPath = Path.GetFullPath(entry, _projectRoot);
            var isDirectory = Directory.Exists(fullPath);
            // A missing path is skipped with a warning and is not checked again until the next
            // UpdateConfiguration.
            if (!isDirectory && !File.Exists(fullPath))
            {
                _logger.LogWarning("Build {Name}: watch path {Path} does not exist", _name, fullPath);
                continue;
            }

            // A directory is watched recursively; a file is watched through its parent directory,
            // filtered by its file name.
            var watcher = isDirectory
                ? new FileSystemWatcher(fullPath) { IncludeSubdirectories = true }
                : new FileSystemWatcher(Path.GetDirectoryName(fullPath)!, Path.GetFileName(fullPath));
            FileSystemEventHandler onChange = (_, e) =>
            {
                // The separator is appended so that only paths inside the folder match, compared
                // by ordinal case.
                if (e.FullPath.StartsWith(configDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    return;
                _logger.LogInformation("Build {Name}: {Path} changed", _name, e.FullPath);
                TriggerAfterDelay();
            };
            watcher.Changed += onChange;
            watcher.Created += onChange;
            watcher.Deleted += onChange;
            // Renamed uses a different handler type, but its event arguments derive from
            // FileSystemEventArgs, so they can be passed on.
            watcher.Renamed += (s, e) => onChange(s, e);
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
    }

    private void StopPathWatchers()
    {
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }

        // Cleared so the next start does not keep disposed watchers.
        _watchers.Clear();
    }

    public void Dispose()
    {
        // Watchers go first so that no new trigger arrives while the run is being cancelled.
        StopPathWatchers();
        Stop();
    }
}
