/*
 * Installs backends with npm on demand and runs npm or other child processes, passing each output
 * line to a caller-supplied callback. EnsureNpmInstalledAsync checks readiness, serializes work
 * per package through semaphores in a shared dictionary, and checks again before InstallAsync does
 * any work. InstallAsync builds a package spec and calls RunAsync. Outside Windows, unless running
 * as root, it tries non-interactive sudo first and then plain npm. Failures are reported as (ok,
 * error) tuples.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Agent.Services.AgentBackends;

/// <summary>
/// Metadata describing how a backend can be installed on demand.
/// </summary>
public class BackendInstallInfo
{
    public string BackendType { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>npm package to install with `npm install -g`. Null = no npm path.</summary>
    public string? NpmPackage { get; set; }
    public string Version { get; set; } = "";
    public string VersionEnvVar { get; set; } = "";
    public string ExecutableName { get; set; } = "";
    public string PathEnvOverride { get; set; } = "";
    public string ManualHint { get; set; } = "";
}

/// <summary>
/// On-demand backend installer. Strategy: npm install. Per-package locks.
/// </summary>
public class BackendInstaller
{
    private readonly ILogger<BackendInstaller> _logger;
    /// <summary>
    /// Holds one single-slot semaphore per key, created on first use and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public BackendInstaller(ILogger<BackendInstaller> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Lazily install the backend. isPresent should answer readiness by locating an existing binary.
    /// </summary>
    public async Task<(bool ok, string? error)> EnsureNpmInstalledAsync(
        BackendInstallInfo info,
        Func<bool>? isPresent,
        Action<string>? onOutput,
        CancellationToken ct = default)
    {
        // This fast path skips the lock entirely when the binary is already present.
        if (isPresent != null && isPresent()) return (true, null);

        var spec = ResolveSpec(info);
        // The lock key is the package name without its version, so installs of different versions
        // of one package also wait for each other. If NpmPackage is null, the spec is used as the
        // key.
        var gate = _locks.GetOrAdd(info.NpmPackage ?? spec, _ => new SemaphoreSlim(1, 1));
        // Cancellation while waiting throws out of this method instead of returning a tuple. It
        // happens before the try, so no Release runs.
        await gate.WaitAsync(ct);
        try
        {
            // Another caller may have finished the install while this one waited, so readiness is
            // checked again before installing.
            if (isPresent != null && isPresent()) return (true, null);
            return await InstallAsync(spec, info, onOutput, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    private static string ResolveSpec(BackendInstallInfo info)
    {
        var version = !string.IsNullOrEmpty(info.VersionEnvVar)
            ? Environment.GetEnvironmentVariable(info.VersionEnvVar)
            : null;
        if (string.IsNullOrWhiteSpace(version)) version = info.Version;
        return !string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace(info.NpmPackage)
            ? $"{info.NpmPackage}@{version}"
            : (info.NpmPackage ?? "");
    }

    private async Task<(bool ok, string? error)> InstallAsync(
        string spec,
        BackendInstallInfo info,
        Action<string>? onOutput,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(spec))
        {
            var err = $"Cannot auto-install the {info.DisplayName} backend (no npm package configured).";
            onOutput?.Invoke(err);
            return (false, err);
        }

        // TryFind appends no extension, so Windows needs the .cmd name spelled out.
        var npm = OperatingSystem.IsWindows() ? "npm.cmd" : "npm";
        if (!BackendBinaryLocator.TryFind(null, npm, out var npmPath))
        {
            var missing = $"npm is required to install the {info.DisplayName} backend but was not found on PATH. Install Node.js first.";
            onOutput?.Invoke(missing);
            return (false, missing);
        }

        var displayCmd = $"npm install -g {spec}";
        onOutput?.Invoke($"$ {displayCmd}");

        if (!OperatingSystem.IsWindows() && !IsRunningAsRoot())
        {
            // The -n flag makes sudo fail immediately instead of waiting for a password prompt,
            // which this process could not answer.
            var (ok, err) = await RunAsync("sudo", new[] { "-n", npmPath, "install", "-g", spec }, null, "npm", onOutput, ct);
            if (ok) return (true, null);
            _logger.LogWarning("sudo npm install failed ({Error}); retrying with a user-prefix install", err);
            onOutput?.Invoke("sudo unavailable or failed; retrying with a user-prefix install…");
        }

        // On Windows or as root, this is the only attempt. Otherwise it is the fallback, and its
        // error is the one reported.
        var (ok2, err2) = await RunAsync(npmPath, new[] { "install", "-g", spec }, null, "npm", onOutput, ct);
        if (ok2) return (true, null);

        // Trim drops the trailing space left when ManualHint is empty.
        var message = $"Failed to install {info.DisplayName}: {err2}. {info.ManualHint}".Trim();
        return (false, message);
    }

    /// <summary>
    /// Not marked async: the missing-npm failure is returned as an already completed task.
    /// </summary>
    public Task<(bool ok, string? error)> RunNpmAsync(string? workingDirectory, string[] args, Action<string>? onOutput, CancellationToken ct = default)
    {
        var npm = OperatingSystem.IsWindows() ? "npm.cmd" : "npm";
        if (!BackendBinaryLocator.TryFind(null, npm, out var npmPath))
        {
            var missing = "npm is required but was not found on PATH. Install Node.js first.";
            onOutput?.Invoke(missing);
            return Task.FromResult((false, (string?)missing));
        }
        onOutput?.Invoke($"$ npm {string.Join(' ', args)}");
        return RunAsync(npmPath, args, workingDirectory, "npm", onOutput, ct);
    }

    public async Task<(bool ok, string? error)> RunAsync(
        string fileName,
        string[] args,
        string? workingDirectory,
        string? label,
        Action<string>? onOutput,
        CancellationToken ct)
    {
        try
        {
            // With no working directory given, this uses the user profile, or the current
            // directory if the profile path is empty.
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                WorkingDirectory = string.IsNullOrEmpty(workingDirectory)
                    ? (string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
                        ? Directory.GetCurrentDirectory()
                        : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
                    : workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            // ArgumentList passes each argument separately, so a spec or path containing spaces
            // needs no manual quoting.
            foreach (var arg in args) psi.ArgumentList.Add(arg);

            using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Stdout and stderr feed the same callback from background reads, and empty lines are
            // dropped.
            proc.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) onOutput?.Invoke(e.Data); };
            proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) onOutput?.Invoke(e.Data); };

            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // If cancelled, the exception is caught below and returned as a failed tuple carrying
            // its message.
            await proc.WaitForExitAsync(ct);
            if (proc.ExitCode == 0) return (true, null);
            // Example: label "npm" with exit code 1 gives "npm exited with code 1". A null label
            // uses the file name instead.
            return (false, $"{label ?? Path.GetFileName(fileName)} exited with code {proc.ExitCode}");
        }
        catch (Exception ex)
        {
            // This also covers Start failing because the file cannot be executed.
            _logger.LogError(ex, "Failed to run {File} for backend install", fileName);
            return (false, ex.Message);
        }
    }

    private static bool IsRunningAsRoot()
    {
        // Root is detected by user name only. Any exception counts as not root, so the sudo
        // attempt is made.
        try { return Environment.UserName == "root"; }
        catch { return false; }
    }
}
