namespace Agent.Services.AgentBackends;

/// <summary>
/// Installs the Oh My Pi (<c>omp</c>) agent CLI via the omp.sh installer. The installer takes
/// <c>--ref VERSION</c> to pin a git tag, taken from the OMP_VERSION environment variable when set.
/// On Windows the installer is unsupported and the provisioner stops cleanly with a manual install hint.
/// </summary>
public static class OhMyPiProvisioner
{
    /// <summary>Serializes installs so that two concurrent runs of the installer cannot race.</summary>
    private static readonly SemaphoreSlim InstallGate = new(1, 1);
    private const string InstallUrl = "https://omp.sh/install";

    public static async Task<(bool Success, string? Error)> EnsureInstalledAsync(
        BackendInstaller installer, Action<string>? onOutput, CancellationToken ct = default)
    {
        // Replaces a null callback with a no-op so later steps can report output without null
        // checks.
        onOutput ??= _ => { };

        if (OhMyPiBackend.IsBinaryPresent())
        {
            return (true, null);
        }

        // The curl | sh installer cannot run here, so this fails fast with a manual hint instead
        // of trying it.
        if (OperatingSystem.IsWindows())
        {
            const string note = "The omp.sh installer supports Linux/macOS only. On Windows install manually: npm install -g bun @oh-my-pi/pi-coding-agent";
            onOutput(note);

            return (false, note);
        }

        // Serialize installs.
        await InstallGate.WaitAsync(ct);
        // The gate is released in finally, so an early return or a cancelled or failing install
        // never leaves later callers blocked.
        try
        {
            // Re-check under the gate: another concurrent install may have completed while waiting.
            if (OhMyPiBackend.IsBinaryPresent())
            {
                return (true, null);
            }

            // Checked only after the gate and re-check, so no curl probe happens when another
            // caller already installed omp.
            if (!BackendBinaryLocator.TryFind(null, "curl", out _))
            {
                const string note = "curl is required to install the Oh My Pi backend but was not found on PATH.";
                onOutput(note);

                return (false, note);
            }

            // --ref pins a git tag taken from OMP_VERSION when set.
            var refVersion = Environment.GetEnvironmentVariable(OhMyPiBackend.Install.VersionEnvVar);
            var refArg = "";
            string? refValue = null;

            if (!string.IsNullOrWhiteSpace(refVersion))
            {
                // Tags carry a leading "v"; OMP_VERSION "1.2.3" becomes "v1.2.3", while "v1.2.3"
                // is kept as is.
                refValue = refVersion.StartsWith('v') ? refVersion : "v" + refVersion;
                refArg = " --ref " + refValue;
            }

            var command = $"curl -fsSL {InstallUrl} | sh -s --{refArg}";
            // This only shows what runs, with the URL shortened; the arguments actually executed
            // are built below.
            onOutput($"$ {command.Replace(InstallUrl, "omp.sh/install")}…");

            // The pinned version is passed as a positional shell argument ($1) rather than spliced
            // into the -c script, so its contents are never parsed as shell syntax.
            var shellArgs = refValue == null
                ? new[] { "-c", command }
                : new[] { "-c", $"curl -fsSL {InstallUrl} | sh -s -- --ref \"$1\"", "sh", refValue };

            var (ok, output) = await installer.RunAsync("sh", shellArgs,
                null, "omp installer", onOutput, ct);

            if (!ok)
            {
                return (false, "Failed to install Oh My Pi: " + output + ". " + OhMyPiBackend.Install.ManualHint);
            }

            // The installer may report success without producing a resolvable binary.
            if (!OhMyPiBackend.IsBinaryPresent())
            {
                var missing = "The omp installer reported success but the omp binary is still not resolvable. " + OhMyPiBackend.Install.ManualHint;
                onOutput(missing);

                return (false, missing);
            }

            onOutput("Oh My Pi installed");

            return (true, null);
        }
        finally
        {
            InstallGate.Release();
        }
    }
}
