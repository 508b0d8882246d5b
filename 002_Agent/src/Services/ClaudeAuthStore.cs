using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

/// <summary>
/// Mirrors Claude CLI's OAuth credentials file between the canonical home location
/// (<c>~/.claude/.credentials.json</c>) and the brand-managed copy under
/// <c>&lt;ConfigDirectory&gt;/claude/.credentials.json</c>.
///
/// After each successful <c>claude auth login</c> we mirror the file into the brand dir, so a
/// fresh sandbox can restore it next time the agent starts. When the home file isn't usable
/// (missing, or carrying an empty access token) we restore from the brand copy.
/// </summary>
public class ClaudeAuthStore
{
    private readonly ILogger<ClaudeAuthStore> _logger;
    private readonly WorkspaceService _workspaceService;

    public ClaudeAuthStore(ILogger<ClaudeAuthStore> logger, WorkspaceService workspaceService)
    {
        _logger = logger;
        _workspaceService = workspaceService;
    }

    private static string HomeCredentialsPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", ".credentials.json");

    private string BrandMirrorPath
        => Path.Combine(BrandService.GetConfigDirectory(_workspaceService.GetWorkspacePath()), "claude", ".credentials.json");

    /// <summary>
    /// Idempotent boot-time restore. Safe to call when <c>~/.claude</c> already holds fresh
    /// credentials (they're preserved byte-for-byte).
    /// </summary>
    public void RestoreAuthFromMirror() => RestoreFromMirrorIfNeeded();

    private void RestoreFromMirrorIfNeeded()
    {
        try
        {
            // Without a mirror there is nothing to restore, so the home file is left as is even
            // when it holds no token.
            if (!File.Exists(BrandMirrorPath)) return;

            // A usable home file always wins over the mirror. It is copied outward instead, so the
            // two files converge on the home copy.
            if (HomeIsUsable())
            {
                EnsurePersisted();
                return;
            }

            string? directory = Path.GetDirectoryName(HomeCredentialsPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Overwrite replaces a home file that exists but carries no usable access token.
            File.Copy(BrandMirrorPath, HomeCredentialsPath, overwrite: true);
            _logger.LogInformation("Restored Claude credentials into {Home} from brand mirror", HomeCredentialsPath);
        }
        catch (Exception ex)
        {
            // Failures are logged and never thrown, so boot and status checks carry on without
            // credentials.
            _logger.LogWarning(ex, "Failed to restore Claude auth from brand mirror");
        }
    }

    /// <summary>Usable = home file carries a non-empty OAuth access token.</summary>
    private bool HomeIsUsable() => !string.IsNullOrEmpty(ReadAccessToken(HomeCredentialsPath));

    /// <summary>
    /// Mirrors <c>~/.claude/.credentials.json</c> into the brand-managed directory so a future
    /// container start can restore it. Skipped when the file is missing or already in sync.
    /// </summary>
    public void EnsurePersisted()
    {
        try
        {
            if (!File.Exists(HomeCredentialsPath)) return;

            // Whole-text equality skips a copy when the mirror already matches the home file.
            if (File.Exists(BrandMirrorPath) && File.ReadAllText(HomeCredentialsPath) == File.ReadAllText(BrandMirrorPath))
            {
                return;
            }

            string? directory = Path.GetDirectoryName(BrandMirrorPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.Copy(HomeCredentialsPath, BrandMirrorPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist Claude auth to brand mirror");
        }
    }

    /// <summary>
    /// True when Claude credentials are present (home file, restoring from the brand mirror
    /// if needed).
    /// </summary>
    public bool IsAuthAvailable()
    {
        // Restore first, so a fresh sandbox with only the mirror still reports credentials as
        // available.
        RestoreFromMirrorIfNeeded();
        return HomeIsUsable();
    }

    /// <summary>Extracts the OAuth access token from a .credentials.json file, if usable.</summary>
    private static string? ReadAccessToken(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            // JSON that parses to an array or a scalar counts as having no token.
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root) return null;

            string? token = root["claudeAiCreds"]?["accessToken"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(token)) return token;

            // Other layouts: any provider block carrying a non-empty accessToken.
            foreach (var entry in root)
            {
                // An entry whose value is not an object, or whose accessToken is not a string,
                // throws. The catch below then returns null for the whole file, even if a later
                // entry holds a token.
                string? candidate = entry.Value?["accessToken"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(candidate)) return candidate;
            }
        }
        catch { }
        return null;
    }
}
