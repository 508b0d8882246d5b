/*
 * Runs offline speech recognition by creating a Python venv on first use, installing the
 * recognition package into it, and keeping one Python child process running that reads JSON
 * request lines on stdin and writes one JSON reply line per request on stdout. EnsureReadyAsync
 * installs and starts that process for the model derived from the caller's model name.
 * TranscribeAsync and TranscribePcmAsync base64-encode the audio and pass it to
 * TranscribeCoreAsync, which writes one request and reads exactly one reply. Two semaphores
 * serialize the work: the request gate keeps request/reply pairs from interleaving on the shared
 * pipes, and the ready gate guards starting the process. A timeout, a crash or an unreadable reply
 * kills the process, so a later call starts a fresh one.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Agent.Services.SpeechRecognition;

/// <summary>
/// Keeps a faster-whisper (CTranslate2) Python sidecar process alive for offline
/// speech recognition.
/// </summary>
public class FasterWhisperTranscriber : IDisposable
{
    private readonly ILogger<FasterWhisperTranscriber> _logger;
    private readonly EventBroadcastService _eventBroadcast;
    /// <summary>
    /// Set by StartAsync and cleared by StopProcess; IsAlive treats an exited process as not
    /// running.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Set only once the ready line has arrived, so a process that is still starting or failed to
    /// start never counts as alive for this model.
    /// </summary>
    private string? _loadedModelId;
    /// <summary>
    /// Set when either the venv install or the process start failed; together with
    /// _lastFailedAttemptUtc it blocks retries until the cooldown has passed.
    /// </summary>
    private bool _installFailed;

    /// <summary>
    /// Python sidecar speaking a line delimited JSON protocol over stdin/stdout.
    /// Emits exactly one {"ready": true} line after the model is loaded, then
    /// answers one {"ok": true, "text", "language", "segments"} (or
    /// {"ok": false, "error"}) line per request. stderr is drained separately so
    /// library logging can never corrupt the response stream or block the pipe.
    /// </summary>
    private const string SidecarScript = """
import base64
import io
import json
import os
import sys
import wave

import numpy as np
from faster_whisper import WhisperModel


def send(obj):
    sys.stdout.write(json.dumps(obj, ensure_ascii=False) + "\n")
    sys.stdout.flush()


def load_audio(request):
    if request.get("pcm"):
        raw = base64.b64decode(request["pcm"])
        return np.frombuffer(raw, dtype=np.int16).astype(np.float32) / 32768.0

    raw = base64.b64decode(request.get("wav") or "")
    with wave.open(io.BytesIO(raw)) as wav_file:
        frames = wav_file.readframes(wav_file.getnframes())
        channels = wav_file.getnchannels()
    audio = np.frombuffer(frames, dtype=np.int16).astype(np.float32) / 32768.0
    if channels > 1:
        audio = audio.reshape(-1, channels).mean(axis=1)
    return audio


def main():
    model_id = sys.argv[1] if len(sys.argv) > 1 else "base"
    threads = min(8, os.cpu_count() or 4)
    model = WhisperModel(model_id, device="cpu", compute_type="int8", cpu_threads=threads)
    send({"ready": True, "model": model_id})

    for line in sys.stdin:
        try:
            request = json.loads(line)
            audio = load_audio(request)
            language = request.get("language") or "auto"

            options = {
                "vad_filter": True,
                "beam_size": 1,
                "condition_on_previous_text": False,
            }
            if language != "auto":
                options["language"] = language
            segment_iter, info = model.transcribe(audio, **options)
            segments = [
                {"start": float(s.start), "end": float(s.end), "text": s.text.strip()}
                for s in segment_iter
            ]
            text = " ".join(segment["text"] for segment in segments).strip()
            send({
                "ok": True,
                "text": text,
                "language": info.language,
                "segments": segments,
            })
        except Exception as error:
            send({"ok": False, "error": str(error)})


if __name__ == "__main__":
    main()
""";

    /// <summary>
    /// These paths use the POSIX venv layout with a bin directory, which fits EnsureReadyAsync
    /// returning false on Windows.
    /// </summary>
    private static string Root => AgentPaths.FasterWhisperRoot;
    private static string VenvRoot => Path.Combine(Root, "venv");
    private static string PythonPath => Path.Combine(VenvRoot, "bin", "python");
    private static string PipPath => Path.Combine(VenvRoot, "bin", "pip");
    private static string ScriptPath => Path.Combine(Root, "sidecar.py");
    /// <summary>
    /// The marker is written only after pip succeeds, so a failed or interrupted install is run
    /// again on the next attempt.
    /// </summary>
    private static string InstallMarkerPath => Path.Combine(Root, "installed.marker");

    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Bounds the wait for the ready line, which the script sends only after WhisperModel has
    /// loaded; on a first start that can include fetching the model into the hf-cache directory.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Bounds the wait for a single reply line; exceeding it kills the process.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// For example, after a failed install, a call five minutes later returns false at once, and a
    /// call eleven minutes later tries again.
    /// </summary>
    private static readonly TimeSpan FailureRetryCooldown = TimeSpan.FromMinutes(10);

    private readonly SemaphoreSlim _readyGate = new(1, 1);
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    /// <summary>
    /// Holds the recent stderr output of the process for error logs; the DrainStderr task writes it
    /// and Tail reads it, both under a lock on this builder.
    /// </summary>
    private readonly StringBuilder _stderrTail = new();
    /// <summary>
    /// MinValue makes the first cooldown comparison pass.
    /// </summary>
    private DateTime _lastFailedAttemptUtc = DateTime.MinValue;

    public FasterWhisperTranscriber(
        EventBroadcastService eventBroadcast,
        ILogger<FasterWhisperTranscriber> logger)
    {
        _eventBroadcast = eventBroadcast;
        _logger = logger;
    }

    /// <summary>
    /// Turns a file-style name into a model id, for example "ggml-base.bin" becomes "base" and
    /// "ggml-large.bin" becomes "large", which is then mapped to "large-v3". A name that is blank
    /// after stripping falls back to "base".
    /// </summary>
    private static string MapModelName(string ggmlModelName)
    {
        var id = ggmlModelName.Replace("ggml-", "").Replace(".bin", "").Trim();
        if (string.IsNullOrWhiteSpace(id)) id = "base";
        return id switch
        {
            "large" => "large-v3",
            "turbo" => "large-v3-turbo",
            _ => id,
        };
    }

    /// <summary>
    /// Both conditions must hold, so asking for a different model than the loaded one counts as not
    /// alive and causes a restart.
    /// </summary>
    private bool IsAlive(string modelId) =>
        _process is { HasExited: false } && _loadedModelId == modelId;

    /// <summary>
    /// Installs the venv package once and starts the sidecar. Returns false on
    /// Windows or when the install/start failed.
    /// </summary>
    public async Task<bool> EnsureReadyAsync(string ggmlModelName)
    {
        if (OperatingSystem.IsWindows()) return false;

        var modelId = MapModelName(ggmlModelName);
        // Lock-free fast path; the check is repeated after both gates are held, because another
        // caller may have started or replaced the process meanwhile.
        if (IsAlive(modelId)) return true;

        // Taken before the ready gate, in the same order as TranscribeCoreAsync, so a restart
        // never replaces the sidecar while another caller's request is in flight.
        await _requestGate.WaitAsync();
        await _readyGate.WaitAsync();
        try
        {
            if (IsAlive(modelId)) return true;
            // Within the cooldown a failed setup returns false without retrying, so callers don't
            // each wait out a new install or start.
            if (_installFailed && DateTime.UtcNow - _lastFailedAttemptUtc < FailureRetryCooldown)
                return false;

            // The loading broadcast is sent only when real work follows, and the matching false is
            // sent in the finally block, so listeners see it end even if an exception is thrown.
            await _eventBroadcast.BroadcastModelLoadingAsync(true);
            try
            {
                // Short-circuits, so the process is never started when the venv setup fails;
                // either failure starts the cooldown.
                if (!await EnsureVenvAsync() || !await StartAsync(modelId))
                {
                    _installFailed = true;
                    _lastFailedAttemptUtc = DateTime.UtcNow;
                    return false;
                }

                _installFailed = false;
                _logger.LogInformation("faster-whisper sidecar ready with model {ModelId}", modelId);
                return true;
            }
            finally
            {
                await _eventBroadcast.BroadcastModelLoadingAsync(false);
            }
        }
        finally
        {
            _readyGate.Release();
            _requestGate.Release();
        }
    }

    private async Task<bool> EnsureVenvAsync()
    {
        // Both files must exist: a venv without the marker means pip never finished, so venv
        // creation is skipped below and only pip runs again.
        if (File.Exists(InstallMarkerPath) && File.Exists(PythonPath)) return true;

        _logger.LogInformation("Creating faster-whisper venv and installing the package on demand");
        Directory.CreateDirectory(Root);

        if (!File.Exists(PythonPath))
        {
            // Relies on a python3 executable being found on the PATH.
            var (createOk, createError) = await RunAsync("python3", ["-m", "venv", VenvRoot], InstallTimeout, "venv create");
            if (!createOk)
            {
                _logger.LogError("faster-whisper venv creation failed: {Error}", createError);
                return false;
            }
        }

        var (installOk, installError) = await RunAsync(
            PipPath, ["install", "--quiet", "faster-whisper", "numpy"], InstallTimeout, "pip install");
        if (!installOk)
        {
            _logger.LogError("faster-whisper package install failed: {Error}", installError);
            return false;
        }

        // The marker content is only a timestamp; only its existence is checked.
        await File.WriteAllTextAsync(InstallMarkerPath, DateTime.UtcNow.ToString("O"));
        return true;
    }

    private async Task<bool> StartAsync(string modelId)
    {
        // Kills any earlier process and clears the loaded model id, so a model switch never leaves
        // two processes running.
        StopProcess();

        Directory.CreateDirectory(Root);
        // The script is rewritten on every start, so the file on disk always matches the embedded
        // SidecarScript.
        await File.WriteAllTextAsync(ScriptPath, SidecarScript);

        var psi = new ProcessStartInfo
        {
            FileName = PythonPath,
            WorkingDirectory = Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        psi.ArgumentList.Add(ScriptPath);
        psi.ArgumentList.Add(modelId);
        // Keeps the model cache inside the agent's own directory instead of the user's home cache.
        psi.EnvironmentVariables["HF_HOME"] = Path.Combine(Root, "hf-cache");
        // Limits the OpenMP runtime to one thread; the script sets its own thread count through
        // cpu_threads.
        psi.EnvironmentVariables["OMP_NUM_THREADS"] = "1";

        try
        {
            _stderrTail.Clear();
            _process = Process.Start(psi)!;
            // Started before stdout is read, so a full stderr pipe can't stall the process before
            // it prints the ready line.
            DrainStderr();

            using var cts = new CancellationTokenSource(StartTimeout);
            // A null line means stdout closed, meaning the process exited before loading; if the
            // wait hits StartTimeout the cancellation is caught below.
            var line = await _process.StandardOutput.ReadLineAsync(cts.Token);
            if (line == null)
            {
                _logger.LogError("faster-whisper sidecar exited during startup: {Tail}", Tail());
                StopProcess();
                return false;
            }

            var ack = JsonSerializer.Deserialize<JsonElement>(line);
            // Only a "ready": true first line counts; any other first line, such as a Python error
            // printed to stdout, fails the start.
            if (ack.TryGetProperty("ready", out var ready) && ready.GetBoolean())
            {
                _loadedModelId = modelId;
                return true;
            }

            _logger.LogError("faster-whisper sidecar sent no ready signal: {Line}", line);
            StopProcess();
            return false;
        }
        catch (Exception ex)
        {
            // Catches a failed launch, the startup timeout and an unparsable first line alike,
            // logging the stderr tail before killing the process.
            _logger.LogError(ex, "Failed to start the faster-whisper sidecar: {Tail}", Tail());
            StopProcess();
            return false;
        }
    }

    /// <summary>
    /// Transcribes WAV bytes. Returns trimmed text, "" when nothing was recognized,
    /// or null when the request could not be served at all.
    /// </summary>
    public async Task<string?> TranscribeAsync(byte[] wav, string ggmlModelName, string language)
    {
        var result = await TranscribeCoreAsync(
            new Dictionary<string, string>
            {
                ["wav"] = Convert.ToBase64String(wav),
                ["language"] = NormalizeLanguage(language),
            },
            ggmlModelName);
        // Only the text is returned; segments and detected language are available through
        // TranscribePcmAsync.
        return result?.Text;
    }

    /// <summary>
    /// Transcribes 16 kHz mono PCM16 bytes.
    /// </summary>
    public Task<WhisperTranscription?> TranscribePcmAsync(byte[] pcm, string ggmlModelName, string language) =>
        TranscribeCoreAsync(
            new Dictionary<string, string>
            {
                ["pcm"] = Convert.ToBase64String(pcm),
                ["language"] = NormalizeLanguage(language),
            },
            ggmlModelName);

    /// <summary>
    /// "auto" makes the script leave out the language option so the model detects the language
    /// itself.
    /// </summary>
    private static string NormalizeLanguage(string language) =>
        string.IsNullOrWhiteSpace(language) ? "auto" : language;

    private async Task<WhisperTranscription?> TranscribeCoreAsync(
        Dictionary<string, string> payload,
        string ggmlModelName)
    {
        var modelId = MapModelName(ggmlModelName);
        // This takes and releases both gates, so the process may change or die before the request
        // gate below is acquired.
        if (!await EnsureReadyAsync(ggmlModelName)) return null;

        // Held for the whole write and read, because the protocol matches replies to requests
        // purely by order; two callers interleaving would each read the other's reply.
        await _requestGate.WaitAsync();
        try
        {
            // Covers a process that died or was switched to another model by a different caller
            // after EnsureReadyAsync returned; restarting here takes the ready gate after the
            // request gate, the same order EnsureReadyAsync uses.
            if (!IsAlive(modelId))
            {
                await _readyGate.WaitAsync();
                try
                {
                    if (!IsAlive(modelId) && !await StartAsync(modelId))
                        return null;
                }
                finally
                {
                    _readyGate.Release();
                }
            }

            var request = JsonSerializer.Serialize(payload);
            // The request is one JSON line; flushing is needed because the script blocks reading
            // stdin until the full line arrives.
            await _process!.StandardInput.WriteLineAsync(request);
            await _process.StandardInput.FlushAsync();

            using var cts = new CancellationTokenSource(RequestTimeout);
            // On timeout the token throws OperationCanceledException, handled below by killing the
            // process, since a late reply would otherwise be read as the answer to the next
            // request.
            var line = await _process.StandardOutput.ReadLineAsync(cts.Token);
            if (line == null)
            {
                _logger.LogError("faster-whisper sidecar died mid-request: {Tail}", Tail());
                StopProcess();
                return null;
            }

            var response = JsonSerializer.Deserialize<JsonElement>(line);
            if (response.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                return ParseResponse(response);
            }

            // An "ok": false reply keeps the process running, because the script caught the error
            // itself; if there is no error field, the raw line is logged.
            var error = response.TryGetProperty("error", out var e) ? e.GetString() : line;
            _logger.LogError("faster-whisper transcription failed: {Error}", error);
            return null;
        }
        catch (OperationCanceledException)
        {
            // Restarting is lazy: StopProcess only kills the process, and the next call starts a
            // new one.
            _logger.LogError("faster-whisper request timed out, restarting the sidecar");
            StopProcess();
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "faster-whisper request failed: {Tail}", Tail());
            StopProcess();
            return null;
        }
        finally
        {
            _requestGate.Release();
        }
    }

    private static WhisperTranscription ParseResponse(JsonElement response)
    {
        // Missing fields fall back to an empty text, a null language and zero timestamps, so a
        // reply with only "ok" still yields a result.
        var text = response.TryGetProperty("text", out var t) ? t.GetString() : "";
        string? language = response.TryGetProperty("language", out var l) ? l.GetString() : null;
        var segments = new List<WhisperSegment>();
        if (response.TryGetProperty("segments", out var segElement) &&
            segElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var seg in segElement.EnumerateArray())
            {
                var start = seg.TryGetProperty("start", out var s) ? s.GetSingle() : 0f;
                var end = seg.TryGetProperty("end", out var eSeg) ? eSeg.GetSingle() : 0f;
                var segText = seg.TryGetProperty("text", out var st) ? st.GetString() : "";
                // Segments whose text is blank are dropped, so the list can be shorter than the
                // script's segment list.
                if (!string.IsNullOrWhiteSpace(segText))
                    segments.Add(new WhisperSegment(start, end, segText!.Trim()));
            }
        }
        return new WhisperTranscription(text ?? "", language, segments);
    }

    private void DrainStderr()
    {
        var reader = _process!.StandardError;
        // Fire-and-forget reader that runs until stderr reaches end of stream or the process is
        // killed; it captures the reader, not _process, so a later StopProcess clearing the field
        // doesn't affect it.
        _ = Task.Run(async () =>
        {
            try
            {
                while (await reader.ReadLineAsync() is { } line)
                {
                    lock (_stderrTail)
                    {
                        _stderrTail.AppendLine(line);
                        // Trimming happens only once the buffer exceeds 8192 characters, keeping
                        // the most recent output for error messages.
                        if (_stderrTail.Length > 8192)
                            TrimTail();
                    }
                }
            }
            catch
            {
                // Process gone; nothing left to drain.
            }
        });
    }

    private void TrimTail()
    {
        var text = _stderrTail.ToString();
        // Cuts at the first newline at or after index 2048 so whole lines are kept; for example,
        // 9000 characters with a newline at 2100 drops 2101 characters and leaves 6899. With no
        // newline past 2048 nothing is removed.
        var cut = text.IndexOf('\n', 2048);
        if (cut >= 0) _stderrTail.Remove(0, cut + 1);
    }

    private string Tail()
    {
        lock (_stderrTail)
        {
            return _stderrTail.ToString().TrimEnd();
        }
    }

    private void StopProcess()
    {
        // Fields are cleared before the kill, so IsAlive is false at once even if killing throws.
        _loadedModelId = null;
        var process = _process;
        _process = null;
        if (process == null) return;
        try
        {
            // Kill(true) also ends any child processes the script started.
            if (!process.HasExited) process.Kill(true);
        }
        catch
        {
            // Already gone, or process management is restricted.
        }
        process.Dispose();
    }

    private async Task<(bool Ok, string? Error)> RunAsync(
        string file, string[] args, TimeSpan timeout, string label)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi)!;
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                // Only the exit is awaited; on timeout the whole process tree is killed and a
                // timeout message returned.
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch { }
                return (false, $"{label} timed out after {timeout.TotalMinutes:0} minutes");
            }

            // Stderr is read after exit to build the failure message; a zero exit code ignores it.
            var stderr = await process.StandardError.ReadToEndAsync();
            return process.ExitCode == 0
                ? (true, null)
                : (false, $"{label} exited with code {process.ExitCode}: {stderr.Trim()}");
        }
        catch (Exception ex)
        {
            // Launch failures, such as a missing executable, become a failed result instead of an
            // exception.
            return (false, label + ": " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Kills the process before disposing the gates.
        StopProcess();
        _readyGate.Dispose();
        _requestGate.Dispose();
    }
}
