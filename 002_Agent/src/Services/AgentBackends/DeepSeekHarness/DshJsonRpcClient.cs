using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Stdio JSON-RPC client for a `dsh acp` child process. Owns the child's lifecycle
/// (spawn, ordered shutdown ladder, kill on <see cref="Dispose"/>), correlates responses
/// with outbound requests by id, hands notifications off to a
/// <see cref="DshNotificationDispatcher"/>, and fails pending requests with
/// <see cref="DshTransportClosedException"/> when the process exits.
///
/// One instance drives at most one child; after <see cref="Dispose"/> the instance is
/// unusable and a fresh client must be constructed.
/// </summary>
public class DshJsonRpcClient : IDisposable
{
    /// <summary>
    /// Bounds the whole handshake, including whatever startup work the child does before it answers
    /// initialize.
    /// </summary>
    const int InitializeTimeoutMs = 60_000;
    const int PromptTimeoutMs = 30_000;
    const int ShutdownRequestTimeoutMs = 1_000;
    const int DisposeEofGraceMs = 6_000;   // wait after EOF; EOF is the clean path
    const int DisposeGraceMs = 3_000;      // after an explicit kill
    const int StderrTailLimit = 20;

    readonly ILogger _logger;
    readonly DshNotificationDispatcher _notifications;
    /// <summary>
    /// Keyed by request id; an entry lives only from just before the write until RequestAsync
    /// returns, so a late reply finds nothing and is dropped.
    /// </summary>
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// One writer at a time keeps concurrent frames from interleaving on the single stdin line
    /// stream.
    /// </summary>
    readonly SemaphoreSlim _writeGate = new(1, 1);
    readonly Queue<string> _stderrTail = new();
    readonly Lock _stderrTailLock = new();

    Process? _process;
    StreamWriter? _stdin;
    int _nextId;
    int _malformedLines;
    bool _started;
    /// <summary>
    /// Volatile because ShutdownAsync can be called from any thread and must see an earlier call's
    /// flag.
    /// </summary>
    volatile bool _shutdownStarted;
    bool _disposed;

    public DshJsonRpcClient(ILogger logger)
    {
        _logger = logger;
        _notifications = new DshNotificationDispatcher(logger);
    }

    /// <summary>Typed event delivery for this child's notifications.</summary>
    public DshNotificationDispatcher Notifications => _notifications;

    /// <summary>
    /// Server identity from the <c>initialize</c> response, or null before
    /// <see cref="StartAsync"/> completes.
    /// </summary>
    public DshServerInfo? ServerInfo { get; private set; }

    /// <summary>True while the child exists and has not exited.</summary>
    public bool IsRunning
    {
        get
        {
            // HasExited throws once the Process object is disposed or was never started; both
            // count as not running.
            try
            {
                var p = _process;
                return p is not null && !p.HasExited;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Fires for every dsh stderr line (dsh logs there by design). Set before
    /// <see cref="StartAsync"/>.
    /// </summary>
    public event Action<string>? OnStderrLine;

    /// <summary>
    /// Fires when the child exits, after pending requests have been failed.
    /// Subscriber exceptions are logged and swallowed.
    /// </summary>
    public event Action<DshTransportClosedException>? OnClosed;

    /// <summary>
    /// Spawns `dsh acp` and runs the `initialize` handshake. Throws when the binary
    /// cannot be started or the handshake fails.
    /// </summary>
    public async Task StartAsync(DshRuntimeStartup startup, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
            throw new InvalidOperationException(
                "The dsh runtime client was already started; create a fresh client per process.");

        // The resolved launch may need leading arguments before the config path, so they are added
        // first.
        var (fileName, prefixArgs) = DeepSeekHarnessRuntimeProvisioner.ResolveBinLaunch(startup.BinPath);

        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            WorkingDirectory = startup.WorkingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var arg in prefixArgs)
            psi.ArgumentList.Add(arg);
        psi.ArgumentList.Add(startup.ConfigPath);
        if (startup.Environment is not null)
            foreach (var (key, value) in startup.Environment)
                psi.Environment[key] = value;

        // EnableRaisingEvents is required for Exited to fire; without it pending requests would
        // only fail by timeout.
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => HandleStdoutLine(e.Data);
        process.ErrorDataReceived += (_, e) => HandleStderrLine(e.Data);
        // The handler captures this process so a stale child's exit can be told apart from the
        // current one.
        process.Exited += (_, _) => FailPendingRequests(process);
        process.Start();
        // Both pipes are read asynchronously so a child that fills stderr cannot block while
        // stdout is being waited on.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Set before the handshake because RequestAsync reads _process and fails fast if it is
        // null.
        _process = process;
        // Wraps the raw stream with a BOM-free UTF-8 encoder so the first frame is not prefixed
        // with a byte-order mark; AutoFlush sends each frame immediately.
        _stdin = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            AutoFlush = true
        };
        _started = true;

        _logger.LogInformation(
            "Started dsh runtime (pid {Pid}) for workspace {WorkingDirectory} with config {ConfigPath}",
            process.Id, startup.WorkingDirectory, startup.ConfigPath);

        var initParams = new JsonObject
        {
            ["cwd"] = startup.WorkingDirectory,
            ["provider"] = startup.Provider,
            ["model"] = startup.Model
        };
        // Zero or negative leaves maxTokens out of the handshake.
        if (startup.MaxTokens > 0)
            initParams["maxTokens"] = startup.MaxTokens;

        var result = await RequestAsync("initialize", initParams, InitializeTimeoutMs, ct);
        ServerInfo = new DshServerInfo
        {
            Name = result.TryGetProperty("serverInfo", out var si) && si.TryGetProperty("name", out var sn) ? sn.GetString() : null,
            Version = result.TryGetProperty("serverInfo", out si) && si.TryGetProperty("version", out var sv) ? sv.GetString() : null
        };
        _logger.LogInformation("dsh runtime initialized: {Name} {Version}", ServerInfo.Name, ServerInfo.Version);
    }

    /// <summary>
    /// Sends a text prompt to a session. Returns the response's <c>messageId</c> when
    /// present. Capped at 30 s (PromptTimeoutMs).
    /// </summary>
    public async Task<string?> PromptAsync(string sessionId, string text, CancellationToken ct = default)
    {
        var parameters = new JsonObject
        {
            ["sessionId"] = sessionId,
            ["contentBlocks"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text })
        };
        var result = await RequestAsync("session/prompt", parameters, PromptTimeoutMs, ct);
        return result.TryGetProperty("messageId", out var id) ? id.GetString() : null;
    }

    /// <summary>
    /// The ordered grace→kill shutdown ladder. Idempotent and safe against a child that
    /// ignores EOF or the shutdown request. Step 1 (capped 1 s) sends the best-effort
    /// <c>shutdown</c> request and closes stdin so the child sees EOF; step 2 waits up to
    /// 6 s for the child to exit; step 3 kills the process tree and waits again, killing
    /// once more if it is still alive.
    /// </summary>
    public async Task ShutdownAsync()
    {
        // Not an atomic test-and-set: two callers racing here can both proceed.
        if (_shutdownStarted)
            return;
        _shutdownStarted = true;

        var process = _process;
        if (process is null)
            return;

        // Runs on the thread pool because the ladder blocks on WaitForExit for up to about 10 s.
        await Task.Run(() =>
        {
            try
            {
                var request = new JsonObject();
                // Blocks at most 1 s; any reply or error is ignored because only the stdin close
                // below is relied on.
                RequestAsync("shutdown", request, ShutdownRequestTimeoutMs, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch
            {
                // Best-effort: a child that ignores (or never sees) the request still
                // gets EOF from the stdin close below.
            }

            try
            {
                // Closing stdin is what delivers EOF to the child; it must come after the shutdown
                // request, which needs the writer.
                _stdin?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch
            {
            }
            // Later writes see null and throw DshTransportClosedException instead of writing to a
            // closed stream.
            _stdin = null;

            try
            {
                // Waits 6 s after EOF, then kills the tree and waits 3 s more, killing again if
                // still alive.
                if (!process.WaitForExit(DisposeEofGraceMs))
                {
                    try { process.Kill(entireProcessTree: true); } catch { }
                    if (!process.WaitForExit(DisposeGraceMs))
                        try { process.Kill(entireProcessTree: true); } catch { }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "dsh runtime shutdown ladder hit an unexpected error (process may already be gone)");
            }

            _logger.LogInformation(
                "dsh runtime (pid {Pid}) shut down, exit code {ExitCode}", process.Id, TryGetExitCode(process));
        });
    }

    async Task<JsonElement> RequestAsync(string method, JsonObject? parameters, int timeoutMs, CancellationToken ct)
    {
        var process = _process;
        if (_disposed || process is null || process.HasExited)
            throw new DshTransportClosedException(TryGetExitCode(process), GetStderrTailSnapshot());

        // Ids start at 1 and increase per request; a wrap past int.MaxValue goes negative but
        // stays unique among live requests.
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously so completing a request from the stdout reader thread
        // does not run the caller's code on that thread.
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing so a reply that arrives before the write returns still finds
        // its entry.
        _pending[id] = completion;

        try
        {
            await WriteFrameAsync(BuildRequestFrame(id, method, parameters));

            // The child can exit between the liveness check above and the write; re-check
            // so the request fails fast instead of waiting out the timeout.
            if (process.HasExited)
                throw new DshTransportClosedException(TryGetExitCode(process), GetStderrTailSnapshot());

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(timeoutMs);
            try
            {
                return await completion.Task.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"dsh runtime request {method} timed out after {timeoutMs} ms");
            }
        }
        finally
        {
            // Always removed, whether the request succeeded, failed, timed out or was cancelled.
            _pending.TryRemove(id, out _);
        }
    }

    static JsonObject BuildRequestFrame(int id, string method, JsonObject? parameters) =>
        new()
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["method"] = method,
            ["params"] = parameters ?? new JsonObject()
        };

    /// <summary>
    /// Serialized stdin write. A write failure on a dead child is normalized to
    /// <see cref="DshTransportClosedException"/>; the same failure on a live child
    /// propagates unchanged.
    /// </summary>
    async Task WriteFrameAsync(JsonObject frame)
    {
        // Captured once so a concurrent shutdown nulling _stdin cannot swap the writer mid-write.
        var writer = _stdin;
        if (writer is null)
            throw new DshTransportClosedException(-1, GetStderrTailSnapshot());

        await _writeGate.WaitAsync();
        try
        {
            await writer.WriteLineAsync(frame.ToJsonString());
        }
        catch (Exception ex)
        {
            var process = _process;
            var exitCode = TryGetExitCode(process);
            // Only a write failure on a dead or missing child becomes a transport-closed error; a
            // live child's failure rethrows as is.
            if (process is null || process.HasExited)
                throw new DshTransportClosedException(exitCode, GetStderrTailSnapshot(), ex);
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Stdout line dispatch: a frame with a numeric id is a response (keyed by id);
    /// frames without one that carry a method are notifications (forwarded to the
    /// dispatcher); everything else is a malformed line, logged once.
    /// </summary>
    void HandleStdoutLine(string? line)
    {
        if (string.IsNullOrEmpty(line))
            return;

        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                CountMalformedLine(line);
                return;
            }

            if (root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
            {
                // GetInt32 throws on non-integer or out-of-range ids; that lands in the general
                // catch and is logged, not counted as malformed.
                if (!_pending.TryGetValue(idEl.GetInt32(), out var completion))
                    return; // response for a request that already timed out / was abandoned

                if (root.TryGetProperty("error", out var errorEl))
                {
                    var code = errorEl.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.Number
                        ? codeEl.GetInt32()
                        : 0;
                    var message = errorEl.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "unknown dsh rpc error";
                    completion.TrySetException(new DshRpcException(code, message!));
                }
                else if (root.TryGetProperty("result", out var resultEl))
                {
                    // Clone detaches from `doc`, which is disposed at the end of this method.
                    completion.TrySetResult(resultEl.Clone());
                }
                else
                {
                    // -32603 is the JSON-RPC internal-error code.
                    completion.TrySetException(new DshRpcException(-32603, "dsh response frame carries neither result nor error"));
                }
            }
            else if (root.TryGetProperty("method", out _))
            {
                _notifications.Dispatch(root, line);
            }
            else
            {
                CountMalformedLine(line);
            }
        }
        catch (JsonException)
        {
            CountMalformedLine(line);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "dsh stdout handler failed for a line (read loop continues): {Line}", line);
        }
    }

    void CountMalformedLine(string line)
    {
        var count = Interlocked.Increment(ref _malformedLines);
        // Only the first malformed line is logged; later ones just increment the counter.
        if (count == 1)
            _logger.LogWarning("dsh runtime emitted a non-JSON stdout line (counted; further occurrences suppressed): {Line}", line);
    }

    void HandleStderrLine(string? line)
    {
        if (string.IsNullOrEmpty(line))
            return;

        lock (_stderrTailLock)
        {
            _stderrTail.Enqueue(line);
            // Keeps only the last 20 stderr lines for attaching to transport-closed errors.
            while (_stderrTail.Count > StderrTailLimit)
                _stderrTail.Dequeue();
        }

        try
        {
            OnStderrLine?.Invoke(line);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "dsh OnStderrLine subscriber failed (subscriber error, transport unaffected)");
        }
    }

    string GetStderrTailSnapshot()
    {
        lock (_stderrTailLock)
        {
            // Lines are joined with newlines, oldest first.
            return _stderrTail.Count == 0 ? "" : string.Join("\n", _stderrTail);
        }
    }

    /// <summary>
    /// Exited handler: only the current process may close the transport. Fails every
    /// pending request with the closure, then raises <see cref="OnClosed"/>.
    /// </summary>
    void FailPendingRequests(Process process)
    {
        try
        {
            // Exit of a process that is no longer _process, including after Dispose set it to
            // null, is ignored.
            if (!ReferenceEquals(process, _process))
                return; // not the current child

            // Exited is raised before the pipes are read to their end: the stderr tail is taken
            // once they are, waiting a bounded time since a child left running can hold them open.
            process.WaitForExitAsync().Wait(TimeSpan.FromSeconds(5));
            var exitCode = TryGetExitCode(process);
            var closed = new DshTransportClosedException(exitCode, GetStderrTailSnapshot());
            // TrySetException leaves already-completed requests untouched; the entries themselves
            // are removed by their own RequestAsync calls.
            foreach (var (_, completion) in _pending)
                completion.TrySetException(closed);

            _logger.LogInformation(
                "dsh runtime process exited (exit code {ExitCode}); {Pending} pending request(s) failed",
                exitCode, _pending.Count);

            // Raised after pending requests are failed so subscribers see a consistent state.
            OnClosed?.Invoke(closed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "dsh runtime exit handler failed");
        }
    }

    static int TryGetExitCode(Process? process)
    {
        try
        {
            // -1 stands for "not exited" or "unavailable".
            return process is { HasExited: true } ? process.ExitCode : -1;
        }
        catch
        {
            return -1;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Disposal kills outright without the shutdown ladder; use ShutdownAsync first for a
        // graceful exit.
        try { _stdin?.Dispose(); } catch { }
        _stdin = null;

        try
        {
            var process = _process;
            if (process is { HasExited: false })
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // Best effort: the process may have exited between the check and the kill.
        }

        // Clears without completing: any waiter still pending is left to its own timeout.
        _pending.Clear();
        _writeGate.Dispose();
        // Nulling _process after disposal also makes a later Exited event ignored by
        // FailPendingRequests.
        _process?.Dispose();
        _process = null;
    }
}
