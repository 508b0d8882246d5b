using MiniAgent.Types;

namespace MiniAgent.Providers;

/// <summary>
/// The one custom request header MiniAgent adds to a streaming request, naming the normalized
/// session the call belongs to — not to be confused with a proxy's own tracking header, which is
/// a separate per-provider config setting (<see cref="ExtensionConfig.ProxyTrackingHeader"/>).
///
/// <para>
/// Value is the session ID MiniAgent already threads as a <c>string</c> through
/// <c>AgentSessionRuntime.CreateSession(sessionId)</c>, <c>SessionFactory</c>,
/// <c>SdkSessionAgent.SendAsync(sessionId)</c>, and <c>SessionManager</c> — no GUID.
/// </para>
/// </summary>
public sealed record SessionIdentityHeader(string Name, string Value)
{
    /// <summary>The default header name, used for every provider that needs no specific one;
    /// vendors that need a different name name it in configuration, not here.</summary>
    public const string DefaultName = "X-Agent-Session";

    /// <summary>Automatic name for an OpenCode-family provider.</summary>
    public const string OpenCodeName = "X-Opencode-Session";

    /// <summary>
    /// Resolves the name MiniAgent sends for this model: an explicit operator override always wins;
    /// otherwise an OpenCode provider — recognised by either identity signal — gets
    /// <see cref="OpenCodeName"/>, and everything else the provider-neutral
    /// <see cref="DefaultName"/>. The value is unchanged by this resolution.
    /// </summary>
    public static string ResolveName(string? nameOverride, ModelDefinition model)
    {
        // Whitespace-only counts as no override, so a blank config value cannot produce an empty
        // header name.
        if (!string.IsNullOrWhiteSpace(nameOverride))
            return nameOverride;

        // Prefix match, case-insensitive, so any provider id starting with "opencode" qualifies.
        if (model?.Provider is { } provider
            && provider.StartsWith("opencode", StringComparison.OrdinalIgnoreCase))
            return OpenCodeName;

        // Second signal: the base URL host must be exactly opencode.ai; subdomains and unparsable
        // or relative URLs fall through to the default.
        if (model?.BaseUrl is { } baseUrl
            && !string.IsNullOrWhiteSpace(baseUrl)
            && Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            && string.Equals(uri.Host, "opencode.ai", StringComparison.OrdinalIgnoreCase))
            return OpenCodeName;

        return DefaultName;
    }

    /// <summary>
    /// Resolves the header the request should carry, or <c>null</c> when the caller is sessionless
    /// (<paramref name="sessionId"/> is <c>null</c>) — no header is fabricated in that case.
    /// </summary>
    public static SessionIdentityHeader? Resolve(string? nameOverride, ModelDefinition model, string? sessionId) =>
        sessionId is null ? null : new(ResolveName(nameOverride, model), sessionId);
}
