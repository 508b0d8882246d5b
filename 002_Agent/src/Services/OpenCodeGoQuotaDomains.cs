namespace Agent.Services;

/// <summary>
/// Recognises OpenCode Go endpoints: host opencode.ai under the /zen/go path (plain Zen shares the
/// host but has no Go plan quota).
/// </summary>
public static class OpenCodeGoQuotaDomains
{
    public static bool IsOpenCodeGoBaseUrl(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return false;

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return false;

        return string.Equals(uri.Host, "opencode.ai", StringComparison.OrdinalIgnoreCase)
               && uri.AbsolutePath.StartsWith("/zen/go", StringComparison.OrdinalIgnoreCase);
    }
}
