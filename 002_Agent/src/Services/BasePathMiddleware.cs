namespace Agent.Services;

/// <summary>
/// Strips a reverse-proxy mount prefix so the app's root-anchored routes work when the
/// service is mounted under a sub-path.
///
/// The canonical mount path comes from AGENT_BASE_PATH. When it is configured, the prefix MUST
/// be present: a request outside it is redirected (308) into the canonical mount instead of
/// falling through un-prefixed. The "/" mount is the default and a no-op, and the
/// X-Forwarded-Prefix header is honoured when AGENT_BASE_PATH is unset (older launchers).
/// </summary>
public class BasePathMiddleware
{
    private readonly RequestDelegate _next;
    private readonly string? _configuredBase;

    public BasePathMiddleware(RequestDelegate next, ILogger<BasePathMiddleware> logger)
    {
        _next = next;
        _configuredBase = GetConfiguredBase();
        if (_configuredBase is not null)
            logger.LogInformation("Base path middleware active, canonical prefix {BasePath} (AGENT_BASE_PATH)", _configuredBase);
    }

    /// <summary>
    /// The canonical mount prefix from AGENT_BASE_PATH, or null when serving the domain root.
    /// </summary>
    public static string? GetConfiguredBase() => NormalizeBase(Environment.GetEnvironmentVariable("AGENT_BASE_PATH"));

    /// <summary>
    /// Returns null for a blank value, "/" or "."; otherwise trims, adds a leading slash and drops
    /// trailing ones, so " app/ " becomes "/app" and "/app//" becomes "/app".
    /// </summary>
    internal static string? NormalizeBase(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var v = value.Trim();
        if (v == "/" || v == ".")
            return null; // Ignore "." - it's not a valid base path
        if (!v.StartsWith('/')) v = "/" + v;
        return v.TrimEnd('/');
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var configured = _configuredBase;
        // The header is normalised the same way, so it can be compared with the configured base
        // and assigned to PathBase directly.
        var forwarded = context.Request.Headers.ContainsKey("X-Forwarded-Prefix")
            ? NormalizeBase(context.Request.Headers["X-Forwarded-Prefix"].ToString())
            : null;
        // AGENT_BASE_PATH wins over the header whenever both are present.
        var canonical = configured ?? forwarded;

        // StartsWithSegments matches whole segments: "/app" and "/app/x" match "/app", but
        // "/apple" does not.
        if (canonical is not null && context.Request.Path.StartsWithSegments(canonical, out var rest))
        {
            context.Request.PathBase = canonical;
            // A request for exactly the mount, such as "/app", leaves an empty remainder, which is
            // mapped to "/" so routing sees the root.
            context.Request.Path = rest.HasValue ? rest.Value : "/";
        }
        // If the mount is configured, redirect requests outside it into the canonical mount.
        else if (configured is not null && forwarded is null && !IsAcmePath(context.Request.Path))
        {
            context.Response.StatusCode = StatusCodes.Status308PermanentRedirect;
            // The path and query are kept: "/x?a=1" under "/app" becomes "/app/x?a=1".
            context.Response.Headers.Location = $"{configured}{context.Request.Path.Value}{context.Request.QueryString}";
            return;
        }

        await _next(context);
    }

    // Let's Encrypt certificate issuance runs outside the reverse-proxy mount, so its
    // well-known challenge must stay reachable at the domain root.
    private static bool IsAcmePath(PathString path) =>
        path.StartsWithSegments("/.well-known");
}
