using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace MiniAgent.Providers;

/// <summary>
/// Configures an <see cref="HttpClientHandler"/> from the standard proxy environment variables,
/// mirroring what curl does automatically.
/// </summary>
public static class HttpProxyHandler
{
    /// <summary>
    /// Array order sets precedence: HTTPS before HTTP, and uppercase before lowercase. The first
    /// non-empty value wins.
    /// </summary>
    private static readonly string[] ProxyVariableNames = ["HTTPS_PROXY", "https_proxy", "HTTP_PROXY", "http_proxy"];
    private static readonly string[] NoProxyVariableNames = ["NO_PROXY", "no_proxy"];

    // Loopback hosts are always dialed directly — no proxy would be able to reach them anyway.
    private static readonly string[] AlwaysBypassed = ["localhost", "127.0.0.1", "::1"];

    /// <summary>
    /// Creates an <see cref="HttpClientHandler"/> that routes traffic through the proxy configured by
    /// the standard variables (<c>HTTPS_PROXY</c>/<c>HTTP_PROXY</c> and their lowercase forms).
    /// A variable already present in <paramref name="variables"/> wins over the process
    /// environment; empty values fall through. When no proxy is configured a plain handler is
    /// returned, so non-proxied requests are behaviourally identical to plain
    /// <see cref="HttpClientHandler"/>.
    /// </summary>
    public static HttpClientHandler Create(IReadOnlyDictionary<string, string>? variables, Action<string>? warningSink = null)
    {
        var proxyValue = Lookup(variables, ProxyVariableNames);
        if (proxyValue is null)
        {
            return new HttpClientHandler();
        }
        // Relative values and schemes other than http or https are rejected with a warning. The
        // handler then connects directly instead of failing.
        if (!Uri.TryCreate(proxyValue, UriKind.Absolute, out var proxyUri)
            || (proxyUri.Scheme != Uri.UriSchemeHttp && proxyUri.Scheme != Uri.UriSchemeHttps))
        {
            warningSink?.Invoke("HTTP proxy variable is not a valid http/https URI, connecting directly: " + proxyValue);
            return new HttpClientHandler();
        }

        List<string> bypassHosts = ResolveBypassHosts(variables);
        // A "*" entry in NO_PROXY turns the proxy off for every host.
        if (bypassHosts.Contains("*"))
        {
            return new HttpClientHandler();
        }

        // System.Net.WebProxy.BypassList entries are regular expressions; anchor each host at
        // either the start of the name or a dot-label boundary, mirroring curl's NO_PROXY rule.
        return new HttpClientHandler
        {
            UseProxy = true,
            Proxy = new WebProxy(proxyUri, false, bypassHosts.Distinct().Select(BypassPattern).ToArray()),
        };
    }

    private static List<string> ResolveBypassHosts(IReadOnlyDictionary<string, string>? variables)
    {
        // Loopback hosts are added first, so they bypass the proxy even when NO_PROXY is empty.
        var hosts = new List<string>(AlwaysBypassed);
        var noProxy = Lookup(variables, NoProxyVariableNames);
        if (!string.IsNullOrEmpty(noProxy))
        {
            foreach (var rawEntry in noProxy.Split(','))
            {
                var host = NormalizeBypassEntry(rawEntry);
                if (host is not null)
                {
                    hosts.Add(host);
                }
            }
        }
        return hosts;
    }

    /// <summary>Regex matching a host itself or any subdomain of it.</summary>
    private static string BypassPattern(string host) => @"^[^:/]+://(.*\.)?\[?" + Regex.Escape(host) + @"\]?(:\d+)?$";

    /// <summary>
    /// Reduces one NO_PROXY entry (optional leading dots, ports and bracketed IPv6 allowed) to a bare
    /// host name, or null for CIDR/empty entries <see cref="System.Net.WebProxy.BypassList"/> cannot
    /// express (those simply never bypass the proxy).
    /// </summary>
    private static string? NormalizeBypassEntry(string entry)
    {
        var trimmed = entry.Trim();
        if (trimmed.Length == 0 || trimmed.Contains('/'))
        {
            return null;
        }
        if (trimmed.StartsWith('['))
        {
            var closeBracket = trimmed.IndexOf(']');
            // "[::1]:8080" becomes "::1". When the closing bracket is missing, only the opening
            // bracket is removed.
            trimmed = closeBracket > 0 ? trimmed.Substring(1, closeBracket - 1) : trimmed.TrimStart('[');
        }
        else
        {
            int colon = trimmed.IndexOf(':');
            // Only a single colon is read as a port separator, so "host:443" becomes "host". A
            // bare IPv6 address has several colons and is kept whole.
            if (colon >= 0 && trimmed.IndexOf(':', colon + 1) < 0)
            {
                trimmed = trimmed.Substring(0, colon);
            }
        }
        // ".example.com" becomes "example.com", because the bypass pattern already covers
        // subdomains.
        trimmed = trimmed.TrimStart('.');
        return trimmed.Length > 0 ? trimmed : null;
    }

    /// <summary>
    /// Every name is tried in the caller dictionary before any name is tried in the process
    /// environment. So a lowercase name in the dictionary beats an uppercase one in the
    /// environment.
    /// </summary>
    private static string? Lookup(IReadOnlyDictionary<string, string>? variables, string[] names)
    {
        if (variables is not null)
        {
            foreach (var name in names)
            {
                if (variables.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
        }
        foreach (var name in names)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        return null;
    }
}
