using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Agent.Models;
using Agent.Services.AgentBackends;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

/// <summary>
/// Drives the interactive <c>claude auth login</c> flow from the dashboard. Claude login needs two
/// steps: the CLI prints a browser URL, the human authorises there and gets a code back, which they
/// paste into the agent — the agent forwards it to the CLI's stdin to finish the login. Credentials
/// are persisted to <c>~/.claude/.credentials.json</c> and then mirrored into the brand directory by
/// <see cref="ClaudeAuthStore"/>.
/// </summary>
public class ClaudeLoginService
{
    private static readonly Regex UrlRegex = new(@"https://\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Colour and cursor codes are stripped before URL matching, so escape bytes can't stick to the
    /// captured link.
    /// </summary>
    private static readonly Regex AnsiEscapeRegex = new(@"\x1b\[[0-9;?]*[A-Za-z]", RegexOptions.Compiled);
    /// <summary>
    /// Deadline for the whole attempt, separate from the 15-second wait for the URL in StartAsync.
    /// </summary>
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(15);
    // How much of the CLI's output to keep/surface when an attempt fails.
    private const int ErrorTailChars = 500;

    private readonly ILogger<ClaudeLoginService> _logger;
    private readonly ClaudeAuthStore _authStore;
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private readonly Lock _stateLock = new();

    private Process? _process;
    private string? _loginUrl;
    private string? _error;
    private bool _awaitingCode;
    private bool _completed;
    private bool _inFlight;
    private Timer? _timeoutTimer;

    public ClaudeLoginService(ILogger<ClaudeLoginService> logger, ClaudeAuthStore authStore)
    {
        _logger = logger;
        _authStore = authStore;
    }

    public ClaudeLoginStatus GetStatus()
    {
        lock (_stateLock)
        {
            return BuildStatusLocked();
        }
    }

    /// <summary>Starts <c>claude auth login</c>, waits for the authorisation URL to appear, returns the status.</summary>
    public async Task<ClaudeLoginStatus> StartAsync()
    {
        lock (_stateLock)
        {
            // Fast path that avoids queueing on the start lock. It is rechecked after the lock,
            // because another caller may have started a login meanwhile.
            if (_inFlight) return BuildStatusLocked();
        }

        await _startLock.WaitAsync();
        try
        {
            lock (_stateLock)
            {
                if (_inFlight) return BuildStatusLocked();
                // Kills any leftover process from an earlier attempt and stops its timer before
                // the state is reset.
                TryDisposeProcessLocked();
                _loginUrl = null;
                _error = null;
                _awaitingCode = false;
                _completed = false;
                _inFlight = true;
            }

            // If no path resolves, this relies on a PATH lookup of claude or claude.cmd.
            var startInfo = new ProcessStartInfo(ResolveClaudeExecutable())
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            startInfo.ArgumentList.Add("auth");
            startInfo.ArgumentList.Add("login");
            // Strip the known-conflicting credential env vars so a stray key can't shadow the
            // fresh tokens at the next `claude auth status`.
            startInfo.Environment.Remove("ANTHROPIC_API_KEY");
            startInfo.Environment.Remove("ANTHROPIC_AUTH_TOKEN");
            startInfo.Environment.Remove("ANTHROPIC_BASE_URL");
            startInfo.Environment.Remove("CLAUDE_CODE_OAUTH_TOKEN");

            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            // Output callbacks run on pool threads and share the builders and state, so both are
            // touched only under the state lock.
            process.OutputDataReceived += (_, e) =>
            {
                // Null Data marks the end of the stream.
                if (e.Data is null) return;
                string line = StripAnsi(e.Data);
                lock (_stateLock)
                {
                    stdout.AppendLine(line);
                    ParseLineLocked(line);
                }
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                string line = StripAnsi(e.Data);
                lock (_stateLock)
                {
                    stderr.AppendLine(line);
                    ParseLineLocked(line);
                }
            };
            // Exited fires only because EnableRaisingEvents is set above.
            process.Exited += (_, _) => OnExitedLocked(process, stdout, stderr);

            // Process and timer are stored before Start, so an exit or a timeout that happens
            // right away finds them.
            lock (_stateLock)
            {
                _process = process;
                // One-shot timer. The infinite period means it never repeats.
                _timeoutTimer = new Timer(_ => ExpireIfStillRunning(), null,
                    LoginTimeout, Timeout.InfiniteTimeSpan);
            }

            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to start the Claude login process");
                lock (_stateLock)
                {
                    _inFlight = false;
                    _error = ex.Message;
                    TryDisposeProcessLocked();
                }
                throw;
            }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        finally
        {
            _startLock.Release();
        }

        // Wait until the URL lands (or we hit a terminal state) before returning to the user.
        using var urlCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Returns after at most 15 seconds even without a URL. Callers then keep polling
        // GetStatus.
        await WaitUntilAsync(() =>
        {
            lock (_stateLock)
            {
                return !string.IsNullOrEmpty(_loginUrl) || _completed || !string.IsNullOrEmpty(_error);
            }
        }, urlCts.Token);

        return GetStatus();
    }

    /// <summary>
    /// Writes the user-pasted authorisation code into the CLI's stdin and returns the most recent
    /// status — the token exchange itself can take a few seconds, so callers poll via
    /// <see cref="GetStatus"/>.
    /// </summary>
    public Task<ClaudeLoginStatus> SubmitCodeAsync(string? code)
    {
        lock (_stateLock)
        {
            string trimmed = (code ?? string.Empty).Trim();
            // A blank code writes nothing and returns the status unchanged.
            if (string.IsNullOrEmpty(trimmed)) return Task.FromResult(BuildStatusLocked());
            if (!_inFlight || _process is { HasExited: true })
            {
                return Task.FromResult(new ClaudeLoginStatus
                {
                    Error = Extensions.Translate("No Claude sign-in in progress", null, null)
                });
            }

            try
            {
                // The CLI reads the code as one line, so WriteLine supplies the terminating
                // newline.
                _process.StandardInput.WriteLine(trimmed);
                _process.StandardInput.Flush();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to write the Claude sign-in code to the CLI stdin");
                // The error is recorded here, while in-flight and process state are cleared by the
                // exit or timeout paths.
                _error = Extensions.Translate("The sign-in process is no longer running — start again", null, null);
            }

            return Task.FromResult(BuildStatusLocked());
        }
    }

    /// <summary>Aborts an in-flight login attempt and discards its state.</summary>
    public Task CancelAsync()
    {
        lock (_stateLock)
        {
            _inFlight = false;
            TryDisposeProcessLocked();
        }

        return Task.CompletedTask;
    }

    private void ExpireIfStillRunning()
    {
        lock (_stateLock)
        {
            // A no-op once the attempt ended or was cancelled, so a late tick can't overwrite the
            // result.
            if (!_inFlight) return;
            _error = Extensions.Translate("Claude sign-in timed out — start again", null, null);
            _inFlight = false;
            _awaitingCode = false;
            TryDisposeProcessLocked();
            _logger.LogInformation("Claude auth login expired after {Timeout} and was stopped", LoginTimeout);
        }
    }

    private void OnExitedLocked(Process process, StringBuilder stdout, StringBuilder stderr)
    {
        lock (_stateLock)
        {
            // A newer run owns the state; this process was already stopped and disposed.
            if (_inFlight && !ReferenceEquals(_process, process)) return;
            _inFlight = false;
            _awaitingCode = false;
            _process = null;
            DisposeTimeoutTimerLocked();

            int exitCode = SafeExitCode(process);
            // Exit code 0 alone isn't trusted. A usable token must also be on disk.
            if (exitCode == 0 && _authStore.IsAuthAvailable())
            {
                _completed = true;
                _error = null;
                // Mirrors right away so the new credentials survive a container restart.
                _authStore.EnsurePersisted();
                _logger.LogInformation("Claude auth login completed");
            }
            else if (string.IsNullOrEmpty(_error))
            {
                // Prefer stderr's tail, fall back to stdout's. Keep just the tail — full output
                // in the dashboard is noise.
                string tail = Tail(stderr).Trim();
                // Prefer stderr's tail and fall back to stdout's.
                if (string.IsNullOrEmpty(tail)) tail = Tail(stdout).Trim();
                // A timeout or stdin error set earlier is kept instead of being replaced by the
                // output tail.
                _error = string.IsNullOrWhiteSpace(tail) ? "Claude login did not complete" : tail;
                _logger.LogWarning("Claude auth login failed (exit {Exit}): {Error}", exitCode, _error);
            }
        }

        try { process.Dispose(); } catch { }
    }

    private static string Tail(StringBuilder sb)
    {
        string full = sb.ToString();
        // For example, 1,200 characters of output keep only the last 500.
        return full.Length <= ErrorTailChars ? full : full[^ErrorTailChars..];
    }

    private static string StripAnsi(string s) => AnsiEscapeRegex.Replace(s, string.Empty);

    private void ParseLineLocked(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;

        // The CLI only emits one OAuth link; once we have it, ignore any later https://.
        if (!string.IsNullOrEmpty(_loginUrl)) return;

        var matches = UrlRegex.Matches(line);
        if (matches.Count == 0) return;

        // When a line carries several links, the first one containing "oauth" wins, otherwise the
        // first link.
        var preferred = matches.FirstOrDefault(m => m.Value.Contains("oauth", StringComparison.OrdinalIgnoreCase))
                        ?? matches[0];
        _loginUrl = preferred.Value.TrimEnd('.', ':', ')', ']', '}');
        _awaitingCode = true;
    }

    private ClaudeLoginStatus BuildStatusLocked()
    {
        // Completion is rechecked against the credentials file on every status call, so
        // credentials removed later show as not completed.
        bool completed = _completed && _authStore.IsAuthAvailable();
        return new ClaudeLoginStatus
        {
            InFlight = _inFlight && !completed,
            LoginUrl = _loginUrl,
            AwaitingCode = _awaitingCode && !completed,
            Completed = completed,
            Error = _error,
        };
    }

    private void TryDisposeProcessLocked()
    {
        DisposeTimeoutTimerLocked();
        var process = _process;
        _process = null;
        if (process is null) return;
        try
        {
            // Kills the whole tree so child processes started by the CLI don't outlive it.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stop the Claude login process");
        }

        try { process.Dispose(); } catch { }
    }

    private void DisposeTimeoutTimerLocked()
    {
        _timeoutTimer?.Dispose();
        _timeoutTimer = null;
    }

    private static int SafeExitCode(Process process)
    {
        try
        {
            // Returns -1 when the process hasn't exited or its code can't be read, which callers
            // treat as failure.
            return process.HasExited ? process.ExitCode : -1;
        }
        catch
        {
            return -1;
        }
    }

    private static async Task WaitUntilAsync(Func<bool> predicate, CancellationToken token)
    {
        // Polls every 200 ms. Cancellation ends the wait quietly, with no exception to the caller.
        while (!token.IsCancellationRequested)
        {
            if (predicate()) return;
            try
            {
                await Task.Delay(200, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static string ResolveClaudeExecutable()
    {
        if (ClaudeCodeBackend.TryResolvePath(out string resolved)) return resolved;
        return OperatingSystem.IsWindows() ? "claude.cmd" : "claude";
    }
}
