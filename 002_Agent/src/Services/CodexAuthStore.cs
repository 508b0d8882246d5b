using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Agent.Models;

namespace Agent.Services;

/// <summary>
/// Credential store for OpenAI Codex OAuth tokens.
///
/// The single source of truth is <c>~/.codex/auth.json</c> (HOME). We read it, we refresh against
/// auth.openai.com, and we write the refreshed tokens back to that same file so every consumer
/// sees the same, always-fresh tokens.
///
/// Because HOME inside the agent container can be a tmpfs that is wiped on restart, we additionally
/// keep a mirrored copy in the workspace config directory (<see cref="BrandMirrorPath"/>).
/// We restore HOME from that mirror if HOME is empty, so a wiped tmpfs heals itself.
/// Every successful write back to HOME is also mirrored.
/// </summary>
public class CodexAuthStore {
    /// <summary>
    /// One client for the whole process, shared by every store instance, so refreshes reuse
    /// connections instead of opening new sockets per call.
    /// </summary>
    private static readonly HttpClient _httpClient = new();
    /// <summary>
    /// A token counts as expired 60 seconds before its exp claim, so a token that passes the check
    /// does not lapse while a request is in flight.
    /// </summary>
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(60);

    private readonly ILogger<CodexAuthStore> _logger;
    private readonly WorkspaceService _workspaceService;
    private const string ClientId = "YOUR_OAUTH_CLIENT_ID";
    // AGENT_CODEX_AUTH_BASE_URL points the refresh at another host (a local stand-in); unset keeps auth.openai.com.
    private static string TokenEndpoint => (BrandService.GetEnv("CODEX_AUTH_BASE_URL") is { Length: > 0 } setting ? setting.TrimEnd('/') : "https://auth.openai.com") + "/oauth/token";
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private static readonly JsonSerializerOptions JsonOpt = new() {
        PropertyNameCaseInsensitive = true,
    };

    public CodexAuthStore(ILogger<CodexAuthStore> logger, WorkspaceService workspaceService) {
        _logger = logger;
        _workspaceService = workspaceService;
    }

    /// <summary>Writable auth.json the codex CLI uses.</summary>
    private static string HomeAuthPath {
        get {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, ".codex", "auth.json");
        }
    }

    /// <summary>Mirrored copy kept in the brand-aware workspace config dir so it survives a wiped HOME tmpfs.</summary>
    private string BrandMirrorPath =>
        Path.Combine(BrandService.GetConfigDirectory(_workspaceService.GetWorkspacePath()), "codex", "auth.json");

    /// <summary>
    /// Self-heal: if HOME's auth.json is missing/empty but the mirror has tokens, copy the
    /// mirror into HOME.
    /// </summary>
    public void RestoreAuthFromMirror() {
        RestoreFromMirrorIfNeeded();
    }

    private void RestoreFromMirrorIfNeeded() {
        try {
            var mirror = BrandMirrorPath;
            if (!File.Exists(mirror)) {
                return;
            }
            // The mirror never overwrites a HOME file that already holds an access token, even
            // when the mirror is newer; it only fills a missing, unreadable or token-less file.
            if (HomeIsUsable()) {
                return;
            }

            var home = HomeAuthPath;
            var dir = Path.GetDirectoryName(home);
            if (!string.IsNullOrEmpty(dir)) {
                Directory.CreateDirectory(dir);
            }
            // Overwrite is needed because HOME may hold a corrupt or empty auth.json that still
            // exists on disk.
            File.Copy(mirror, home, overwrite: true);
            _logger.LogInformation("Restored Codex auth.json into {Home} from brand mirror", home);
        }
        catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to restore Codex auth from brand mirror");
        }
    }

    private bool HomeIsUsable() {
        var auth = LoadRaw();
        // Only a non-empty access token counts; a file holding just a refresh token is treated as
        // unusable and gets replaced from the mirror.
        return !string.IsNullOrEmpty(auth?.Tokens?.AccessToken);
    }

    /// <summary>Mirror HOME auth.json into the brand config dir (call after a fresh login).</summary>
    public void EnsurePersisted() {
        try {
            var home = HomeAuthPath;
            if (!File.Exists(home)) {
                return;
            }
            var mirror = BrandMirrorPath;
            var dir = Path.GetDirectoryName(mirror);
            if (!string.IsNullOrEmpty(dir)) {
                Directory.CreateDirectory(dir);
            }
            // The mirror is a straight copy of HOME, so a HOME file without tokens also replaces a
            // good mirror.
            File.Copy(home, mirror, overwrite: true);
        }
        catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to persist Codex auth to brand mirror");
        }
    }

    public CodexAuthFile Load() {
        // Every load may write HOME first, so callers of Load, IsAuthAvailable and
        // GetValidCredentialsAsync can trigger file IO beyond a read.
        RestoreFromMirrorIfNeeded();
        return LoadRaw();
    }

    private CodexAuthFile LoadRaw() {
        var path = HomeAuthPath;
        if (!File.Exists(path)) {
            return null;
        }

        try {
            var json = File.ReadAllText(path);
            // The snake_case keys bind through CodexAuthFile's JsonPropertyName attributes; a
            // malformed file is logged and read as null rather than thrown.
            return JsonSerializer.Deserialize<CodexAuthFile>(json, JsonOpt);
        }
        catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to read ~/.codex/auth.json");
            return null;
        }
    }

    public bool IsAuthAvailable() {
        var auth = Load();
        return !string.IsNullOrEmpty(auth?.Tokens?.AccessToken);
    }

    /// <summary>
    /// Returns a usable access token + account id, refreshing through auth.openai.com when the access
    /// token is expired (or nearly expired) or when <paramref name="forceRefresh"/> is set.
    /// Returns null when no auth file exists.
    /// </summary>
    public async Task<CodexCredentials> GetValidCredentialsAsync(bool forceRefresh = false) {
        var auth = Load();
        var tokens = auth?.Tokens;
        if (tokens == null || string.IsNullOrEmpty(tokens.AccessToken)) {
            return null;
        }

        var accessToken = tokens.AccessToken;
        // Resolved before refreshing so a failed refresh can still return the old token with its
        // account id.
        var accountId = ResolveAccountId(auth);

        var expired = forceRefresh || IsExpired(accessToken);
        if (expired) {
            var refreshed = await RefreshAsync(auth).ConfigureAwait(false);
            // An empty access token is how RefreshAsync signals every failure; the stale token is
            // still returned, with NeedsLogin set only for a definite grant error.
            if (!string.IsNullOrEmpty(refreshed.AccessToken)) {
                accessToken = refreshed.AccessToken;
                if (!string.IsNullOrEmpty(refreshed.AccountId)) {
                    accountId = refreshed.AccountId;
                }
            }
            else {
                // Refresh failed. If it's a 4xx token error, the refresh token is gone — surface NeedsLogin
                // so the caller can prompt re-authentication.
                return new CodexCredentials { AccessToken = accessToken, AccountId = accountId, NeedsLogin = refreshed.NeedsLogin };
            }
        }

        return new CodexCredentials { AccessToken = accessToken, AccountId = accountId, NeedsLogin = false };
    }

    private static string ResolveAccountId(CodexAuthFile auth) {
        if (!string.IsNullOrEmpty(auth.Tokens?.AccountId)) {
            return auth.Tokens.AccountId;
        }
        return auth.AccountId ?? string.Empty;
    }

    private async Task<CodexCredentials> RefreshAsync(CodexAuthFile auth) {
        var refreshToken = auth?.Tokens?.RefreshToken;
        if (string.IsNullOrEmpty(refreshToken)) {
            _logger.LogWarning("Codex token refresh requested but no refresh_token is present in auth.json");
            return new CodexCredentials();
        }

        // Serializes refreshes so concurrent callers don't each spend the refresh token; a rotated
        // refresh token would make the second caller fail with invalid_grant.
        await _refreshLock.WaitAsync().ConfigureAwait(false);
        try {
            // Re-check after taking the lock: another request may have already refreshed.
            var current = Load();
            // If another caller already rotated the token while this one waited, the newer refresh
            // token from disk is used; the request is still sent, not skipped.
            if (!string.IsNullOrEmpty(current?.Tokens?.RefreshToken) &&
                current.Tokens.RefreshToken != refreshToken) {
                refreshToken = current.Tokens.RefreshToken;
            }

            var body = JsonSerializer.Serialize(new {
                grant_type = "refresh_token",
                refresh_token = refreshToken,
                client_id = ClientId,
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(TokenEndpoint, content).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode) {
                // NeedsLogin is only set for a 4xx whose body mentions invalid_grant, revoked or
                // expired; 5xx and other 4xx bodies are treated as temporary and keep the session.
                var needsLogin = ((int)response.StatusCode) >= 400 &&
                                 ((int)response.StatusCode) < 500 &&
                                 (responseBody.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase)
                                  || responseBody.Contains("revoked", StringComparison.OrdinalIgnoreCase)
                                  || responseBody.Contains("expired", StringComparison.OrdinalIgnoreCase));
                _logger.LogWarning("Codex token refresh failed (needsLogin={NeedsLogin}): {StatusCode} {Body}", needsLogin, response.StatusCode, responseBody);
                return new CodexCredentials { NeedsLogin = needsLogin };
            }

            var refreshed = JsonSerializer.Deserialize<CodexTokenRefreshResponse>(responseBody, JsonOpt);
            if (refreshed == null || string.IsNullOrEmpty(refreshed.AccessToken)) {
                _logger.LogWarning("Codex token refresh returned an empty access token");
                return new CodexCredentials();
            }

            // Account id prefers the file as re-read under the lock; the refresh response carries
            // none.
            var accountId = current?.Tokens?.AccountId ?? current?.AccountId ?? ResolveAccountId(auth);
            PersistRefresh(current ?? auth, refreshed);
            return new CodexCredentials {
                AccessToken = refreshed.AccessToken,
                AccountId = accountId,
                NeedsLogin = false,
            };
        }
        catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to refresh Codex token");
            return new CodexCredentials();
        }
        finally {
            _refreshLock.Release();
        }
    }

    /// <summary>Write refreshed tokens back to auth.json atomically and mirror to the brand config dir.</summary>
    private void PersistRefresh(CodexAuthFile existing, CodexTokenRefreshResponse refreshed) {
        try {
            var path = HomeAuthPath;
            JsonObject root = null;
            if (File.Exists(path)) {
                try {
                    // Edits the raw JSON tree instead of re-serializing CodexAuthFile so keys this
                    // model does not know are kept when the file is written back.
                    root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                }
                catch {
                    root = null;
                }
            }
            root ??= new JsonObject();

            if (!root.TryGetPropertyValue("tokens", out var tokensNode) || tokensNode is not JsonObject tokensObj) {
                tokensObj = new JsonObject();
                root["tokens"] = tokensObj;
            }

            // Fields absent from the response keep their stored values; a response without a new
            // refresh token keeps the old one.
            if (!string.IsNullOrEmpty(refreshed.AccessToken)) {
                tokensObj["access_token"] = refreshed.AccessToken;
            }
            if (!string.IsNullOrEmpty(refreshed.RefreshToken)) {
                tokensObj["refresh_token"] = refreshed.RefreshToken;
            }
            if (!string.IsNullOrEmpty(refreshed.IdToken)) {
                tokensObj["id_token"] = refreshed.IdToken;
            }
            if (refreshed.ExpiresIn.HasValue) {
                tokensObj["expires_in"] = refreshed.ExpiresIn.Value;
            }

            root["last_refresh"] = DateTime.UtcNow.ToString("o");

            var tmp = path + ".agent.tmp";
            var serialized = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(tmp, serialized);
            // Writing a temp file then moving it over auth.json means readers see either the old
            // or the new file, never a half-written one.
            File.Move(tmp, path, overwrite: true);

            // Keep the brand mirror in step so the tmpfs mirror stays current too.
            EnsurePersisted();
        }
        catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to persist refreshed Codex tokens back to auth.json");
        }
    }

    /// <summary>
    /// Reads an access token's exp claim and reports whether it is expired (with a safety skew). JWTs use
    /// unpadded base64url payload segments, so we normalize padding/URL characters before decoding.
    /// </summary>
    private static bool IsExpired(string accessToken) {
        var exp = GetTokenExpiryUtc(accessToken);
        if (!exp.HasValue) {
            // An unreadable or claim-less token is treated as valid; it is only refreshed when
            // forceRefresh is passed.
            return false; // can't tell
        }
        return DateTime.UtcNow >= exp.Value - ExpirySkew;
    }

    private static DateTime? GetTokenExpiryUtc(string accessToken) {
        if (string.IsNullOrEmpty(accessToken)) {
            return null;
        }
        var parts = accessToken.Split('.');
        if (parts.Length < 2) {
            return null;
        }
        try {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops padding; a length of 2 or 3 mod 4 needs "==" or "=". Length 1 mod 4
            // is not valid base64 and ends in the catch, returning null.
            switch (payload.Length % 4) {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }
            var bytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(bytes);
            if (doc.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var expSeconds)) {
                // exp is seconds since the Unix epoch, e.g. 1700000000 maps to a UTC DateTime.
                return DateTimeOffset.FromUnixTimeSeconds(expSeconds).UtcDateTime;
            }
        }
        catch {
            // ignore decode errors
        }
        return null;
    }

}
