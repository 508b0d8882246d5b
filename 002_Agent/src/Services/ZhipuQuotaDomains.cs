/*
 * Recognises base URLs that point at the known quota-monitor hosts and derives the host, or the
 * scheme-plus-authority origin, that the quota service queries. Host matching ignores case, and
 * malformed or relative URLs count as unknown rather than throwing, except in GetMonitorBaseUrl.
 */
namespace Agent.Services;

public static class ZhipuQuotaDomains
{
    private static readonly HashSet<string> KnownHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "api.z.ai",
        "open.bigmodel.cn",
        "dev.bigmodel.cn"
    };

    public static bool IsZhipuBaseUrl(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return false;

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return false;

        return KnownHosts.Contains(uri.Host);
    }

    public static string GetMonitorBaseUrl(string baseUrl)
    {
        var uri = new Uri(baseUrl);
        return uri.GetLeftPart(UriPartial.Authority);
    }

    public static string GetHost(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return string.Empty;

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return string.Empty;

        return uri.Host;
    }

    /// <summary>
    /// Matching ignores case, so "ZAI" also succeeds; null or any other value returns false with
    /// both outputs null.
    /// </summary>
    public static bool TryGetQuotaProviderHost(string? providerValue, out string? origin, out string? label)
    {
        switch (providerValue?.ToLowerInvariant())
        {
            case "zai":
                origin = "https://api.z.ai";
                label = "z.ai";
                return true;
            case "bigmodel":
                origin = "https://open.bigmodel.cn";
                label = "bigmodel.cn";
                return true;
            default:
                origin = null;
                label = null;
                return false;
        }
    }
}
