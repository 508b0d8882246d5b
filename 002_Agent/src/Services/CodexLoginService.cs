/*
 * Runs the Codex CLI device-login command as a child process and scrapes its output for the user
 * code, verification URL and expiry, storing them in fields guarded by _stateLock. StartAsync
 * resets that state, launches the process, then polls for up to 15 seconds until a code,
 * completion or error appears. Output events from the process's reader threads fill in the fields
 * through ParseLineLocked. The Exited handler decides success from the exit code plus a readable
 * access token in the auth store, and GetStatus returns a snapshot of the current state.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Agent.Models;

namespace Agent.Services;

/// <summary>
/// Runs the Codex CLI device flow (`codex login --device-auth`) server-side and exposes the device
/// URL + user code to the UI. Tokens are written by the CLI itself to ~/.codex/auth.json; we just
/// mirror that file to the brand config dir on completion.
/// </summary>
public class CodexLoginService {
    private readonly ILogger<CodexLoginService> _logger;
    private readonly CodexAuthStore _authStore;
    /// <summary>
    /// _startLock serializes the launch section so two callers cannot both spawn a process;
    /// _stateLock guards every field below, which output and exit events write from other threads.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private readonly Lock _stateLock = new();

    private Process _process;
    private string _deviceUrl;
    private string _code;
    /// <summary>
    /// Zero means no expiry has been parsed yet; ParseLineLocked only fills it while it is still
    /// zero.
    /// </summary>
    private int _expiresInSec;
    private string _error;
    private bool _completed;
    private bool _inFlight;

    /// <summary>
    /// Matches two runs of at least four uppercase letters or digits joined by a hyphen, such as
    /// "ABCD-1234".
    /// </summary>
    private static readonly Regex CodeShapeRegex = new(@"\b([A-Z0-9]{4,}-[A-Z0-9]{4,})\b", RegexOptions.Compiled);
    private static readonly Regex AuthUrlRegex =
        new(@"https://auth\.openai\.com/\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Used only when a line has no auth.openai.com URL; trailing punctuation is trimmed after the
    /// match.
    /// </summary>
    private static readonly Regex UrlFallbackRegex =
        new(@"https?://\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ExpiresRegex =
        new(@"expires?\s+in\s+(\d+)\s+minute", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Removes CSI sequences such as ESC[1;32m so the regexes see plain text.
    /// </summary>
    private static readonly Regex AnsiEscapeRegex =
        new(@"\x1B\[[0-9;?]*[A-Za-z]", RegexOptions.Compiled);

    public CodexLoginService(ILogger<CodexLoginService> logger, CodexAuthStore authStore) {
        _logger = logger;
        _authStore = authStore;
    }

    public CodexLoginStatus GetStatus() {
        lock (_stateLock) {
            return BuildStatusLocked();
        }
    }

    /// <summary>
    /// The first check avoids waiting on the semaphore when a run is already active; the check is
    /// repeated once the semaphore is held, because another caller may have started a run in
    /// between.
    /// </summary>
    public async Task<CodexLoginStatus> StartAsync() {
        lock (_stateLock) {
            if (_inFlight) {
                return BuildStatusLocked();
            }
        }

        await _startLock.WaitAsync();
        try {
            lock (_stateLock) {
                if (_inFlight) {
                    return BuildStatusLocked();
                }
                // Any earlier process is stopped before the fields are reset, and _inFlight
                // becomes true before the new process exists so that concurrent callers return
                // early.
                TryDisposeProcess();
                _deviceUrl = null;
                _code = null;
                _expiresInSec = 0;
                _error = null;
                _completed = false;
                _inFlight = true;
            }

            var psi = new ProcessStartInfo(ResolveCodexExecutable()) {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("login");
            psi.ArgumentList.Add("--device-auth");

            var process = new Process {
                StartInfo = psi,
                EnableRaisingEvents = true,
            };

            var stdoutBuffer = new StringBuilder();
            var stderrBuffer = new StringBuilder();

            process.OutputDataReceived += (_, e) => {
                if (e.Data == null) {
                    return;
                }
                var clean = StripAnsi(e.Data);
                lock (_stateLock) {
                    stdoutBuffer.AppendLine(clean);
                    ParseLineLocked(clean);
                }
            };
            process.ErrorDataReceived += (_, e) => {
                if (e.Data == null) {
                    return;
                }
                var clean = StripAnsi(e.Data);
                lock (_stateLock) {
                    stderrBuffer.AppendLine(clean);
                    ParseLineLocked(clean);
                }
            };

            // The handler captures this specific process so OnExitedLocked can tell whether it
            // belongs to an older run.
            process.Exited += (_, _) => OnExitedLocked(process, stdoutBuffer, stderrBuffer);

            lock (_stateLock) {
                _process = process;
            }

            process.Start();
            // Gives the CLI a closed input stream, so it reads end-of-input instead of an open
            // pipe.
            process.StandardInput.Close();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        catch (Exception ex) {
            // Launch failures, including the FileNotFoundException from ResolveCodexExecutable,
            // clear the in-flight flag and record the message before the exception is rethrown.
            lock (_stateLock) {
                _inFlight = false;
                TryDisposeProcess();
                _error = ex.Message;
            }
            throw;
        }
        finally {
            _startLock.Release();
        }

        // Return as soon as the device code/url shows up (or fail fast if codex blows up).
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Hitting the 15-second limit is not treated as an error; the caller simply receives
        // whatever status exists at that point.
        await WaitUntilAsync(
            () => {
                lock (_stateLock) {
                    return !string.IsNullOrEmpty(_code) || _completed || !string.IsNullOrEmpty(_error);
                }
            },
            cts.Token);

        return GetStatus();
    }

    public Task CancelAsync() {
        lock (_stateLock) {
            _inFlight = false;
            TryDisposeProcess();
        }
        return Task.CompletedTask;
    }

    private void OnExitedLocked(Process process, StringBuilder stdout, StringBuilder stderr) {
        lock (_stateLock) {
            // When a newer run is in flight with a different process, this exit must not overwrite
            // that run's state.
            if (_inFlight && !ReferenceEquals(_process, process)) {
                // A newer run owns the state; this process was already stopped and disposed.
                return;
            }
            _inFlight = false;
            _process = null;

            var exitCode = SafeExitCode(process);
            // Success requires both a zero exit code and an access token that can be read back
            // from auth.json; only then is the file mirrored to the brand config directory.
            var authAvailable = exitCode == 0 && _authStore.IsAuthAvailable();

            if (authAvailable) {
                _completed = true;
                _error = null;
                _authStore.EnsurePersisted();
                _logger.LogInformation("Codex device-auth login completed");
            }
            else {
                // The error text prefers stderr, falls back to stdout, and uses a generic message
                // when both are blank.
                var stderrText = stderr.ToString().Trim();
                if (string.IsNullOrEmpty(stderrText)) {
                    stderrText = stdout.ToString().Trim();
                }
                _error = string.IsNullOrWhiteSpace(stderrText)
                    ? "Codex login did not complete"
                    : stderrText;
                _logger.LogWarning("Codex device-auth login failed (exit {Exit}): {Error}", exitCode, _error);
            }
        }

        try {
            process.Dispose();
        }
        catch {
            // ignore
        }
    }

    private static string StripAnsi(string s) => AnsiEscapeRegex.Replace(s, String.Empty);

    private void ParseLineLocked(string line) {
        if (string.IsNullOrWhiteSpace(line)) {
            return;
        }

        // Each value is taken from the first line that matches, and later lines never overwrite it
        // within the same run.
        if (string.IsNullOrEmpty(_code)) {
            var m = CodeShapeRegex.Match(line);
            if (m.Success) {
                _code = m.Groups[1].Value.Trim();
            }
        }

        if (string.IsNullOrEmpty(_deviceUrl)) {
            var m = AuthUrlRegex.Match(line);
            if (!m.Success) {
                m = UrlFallbackRegex.Match(line);
            }
            if (m.Success) {
                // TrimEnd removes any trailing mix of these characters, so ".../device)." becomes
                // ".../device".
                _deviceUrl = m.Value.Trim().TrimEnd('.', ':', ')', ']');
            }
        }

        if (_expiresInSec == 0) {
            var m = ExpiresRegex.Match(line);
            if (m.Success && int.TryParse(m.Groups[1].Value, out var minutes)) {
                // For example, "expires in 15 minutes" gives 15 * 60 = 900 seconds.
                _expiresInSec = minutes * 60;
            }
        }
    }

    private CodexLoginStatus BuildStatusLocked() {
        // Completed is re-checked against the auth store, so a flag set earlier reports false once
        // no access token can be read; InFlight is hidden once the run is completed.
        var completed = _completed && _authStore.IsAuthAvailable();
        return new CodexLoginStatus {
            InFlight = _inFlight && !completed,
            DeviceUrl = _deviceUrl,
            Code = _code,
            ExpiresInSec = _expiresInSec,
            Completed = completed,
            Error = _error,
        };
    }

    /// <summary>
    /// Callers hold _stateLock. The field is cleared before the process tree is killed, and a kill
    /// failure is logged rather than thrown.
    /// </summary>
    private void TryDisposeProcess() {
        var p = _process;
        _process = null;
        if (p == null) {
            return;
        }
        try {
            if (!p.HasExited) {
                p.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to stop the codex login process");
        }
        try {
            p.Dispose();
        }
        catch {
            // ignore
        }
    }

    private static int SafeExitCode(Process process) {
        try {
            // Returns -1 while the process is still running, or if reading its state throws.
            return process.HasExited ? process.ExitCode : -1;
        }
        catch {
            return -1;
        }
    }

    /// <summary>
    /// Polls every 200 ms, and cancellation ends the loop quietly instead of throwing.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> predicate, CancellationToken token) {
        while (!token.IsCancellationRequested) {
            if (predicate()) {
                return;
            }
            try {
                await Task.Delay(200, token);
            }
            catch (OperationCanceledException) {
                break;
            }
        }
    }

    /// <summary>
    /// Searches the PATH entries in order and returns the first one containing the executable,
    /// skipping blank entries; throws when no entry has it.
    /// </summary>
    private static string ResolveCodexExecutable() {
        var pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
        var exeName = OperatingSystem.IsWindows() ? "codex.exe" : "codex";
        foreach (var dir in pathVar.Split(Path.PathSeparator, StringSplitOptions.None)) {
            if (string.IsNullOrWhiteSpace(dir)) {
                continue;
            }
            var candidate = Path.Combine(dir, exeName);
            if (File.Exists(candidate)) {
                return candidate;
            }
        }
        throw new FileNotFoundException(
            "Codex CLI not found in PATH. Install it: npm install -g @openai/codex");
    }
}
