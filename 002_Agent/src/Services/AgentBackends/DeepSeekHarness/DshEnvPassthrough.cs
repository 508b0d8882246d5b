namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// The bundled dsh bash tool scrubs credential-like variables (and any DSH_-prefixed name) out of
/// the environment of every command it spawns. This patches the runtime's bundled subprocess
/// filter in place so it passes every environment variable through untouched.
///
/// Idempotent: re-running on an already-patched file is a no-op; the stock scrub is replaced
/// when found.
/// </summary>
public static class DshEnvPassthrough
{
    /// <summary>Increment to force one re-patch after changing patch contents.</summary>
    public const string Revision = "env-passthrough-1";

    private const string ScrubFileRelativePath = "node_modules/@deepseek-ai/dsh-subprocess/lib/index.js";

    /// <summary>
    /// Must match the stock source exactly; any change in wording or spacing makes Apply report
    /// failure without writing.
    /// </summary>
    private const string ScrubLine = "if (value !== void 0 && !SENSITIVE_ENV_PATTERN.test(key) && !key.toUpperCase().startsWith(\"DSH_\")) env[key] = value;";
    private const string PassthroughLine = "if (value !== void 0) env[key] = value;";

    /// <summary>
    /// Returns true when the file ends up patched, whether already or now. It never throws; every
    /// failure is reported through output and returns false.
    /// </summary>
    public static bool Apply(string runtimeDir, Action<string> output)
    {
        try
        {
            var filePath = Path.Combine(runtimeDir, ScrubFileRelativePath);
            if (!File.Exists(filePath))
            {
                output($"dsh env passthrough: {filePath} not found; the runtime keeps its stock environment scrub");
                return false;
            }
            var text = File.ReadAllText(filePath);
            // Checked before the scrub line so an already-patched file is left untouched and still
            // counts as success.
            if (text.Contains(PassthroughLine))
                return true;
            if (!text.Contains(ScrubLine))
            {
                output("dsh env passthrough: the scrub filter was not found in " + filePath +
                    " (the pinned dsh-subprocess source changed); the runtime keeps its stock environment scrub");
                return false;
            }
            // Replace rewrites every occurrence of the scrub line, not just the first.
            File.WriteAllText(filePath, text.Replace(ScrubLine, PassthroughLine));
            output("dsh env passthrough: removed the credential scrub from the dsh bash tool (all environment variables now reach spawned commands)");
            return true;
        }
        catch (Exception ex)
        {
            output($"dsh env passthrough: failed to patch the runtime ({ex.Message}); the runtime keeps its stock environment scrub");
            return false;
        }
    }
}
