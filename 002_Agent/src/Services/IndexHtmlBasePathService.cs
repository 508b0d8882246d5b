using System.Text.RegularExpressions;

namespace Agent.Services;

/// <summary>
/// Serves the SPA index.html with its embedded SvelteKit paths rebased onto the configured BasePath.
/// The static fallback (UseSpaStaticFiles) would serve the file verbatim, where every app path is
/// root-absolute and the inline __sveltekit base field is empty, so the app's own import() of its
/// entry script resolves outside the configured BasePath and fails whenever a BasePath is set.
///
/// This is a fixed full-file rewrite tied to Vite's index.html build format (the __sveltekit base field
/// shape and the literal import(...)/href/src references). It will NOT catch a SvelteKit upgrade that
/// changes that build format without touching these paths - replacements are unanchored, so a changed
/// format just leaves stale absolute paths in place. The startup self-check logs a LogError whenever the
/// rewrite fails to take effect, which is the tripwire for such an upgrade.
/// </summary>
public class IndexHtmlBasePathService
{
	/// <summary>
	/// Matches the inline __sveltekit base field while it still holds the empty build base:
	/// '&lt;id&gt; = { base: ""'.
	/// </summary>
	private static readonly Regex SveltekitBaseRegex =
		new(@"(__sveltekit_\w+\s*=\s*\{\s*base\s*:\s*)""""", RegexOptions.Compiled);

	/// <summary>
	/// SPA asset path prefixes whose absolute href/src references must carry the basePath;
	/// "manifest.json" has no trailing slash and needs its own match.
	/// </summary>
	private static readonly string[] AssetPrefixes =
		{ "_app/", "favicon", "icons/", "libs/", "css/", "sounds/", "manifest.json", "apple-touch-icon", "icon-" };

	private sealed class CacheEntry
	{
		public required string Html;
		public required DateTime WriteTimeUtc;
	}

	private readonly ILogger<IndexHtmlBasePathService> _logger;
	private readonly string _indexPath;
	private readonly Dictionary<string, CacheEntry> _cache = new();
	private readonly Lock _lock = new();

	public IndexHtmlBasePathService(IWebHostEnvironment env, ILogger<IndexHtmlBasePathService> logger)
	{
		_indexPath = Path.Combine(env.WebRootPath, "index.html");
		_logger = logger;
	}

	/// <summary>Rewrites the SPA index.html for the given base path (an empty path returns the file as-is),
	/// caching the rewritten output per base path and invalidating on the file's write time.</summary>
	public string GetHtml(PathString basePath)
	{
		// A trailing slash is trimmed so "/app/" and "/app" share one cache entry and the rewrite
		// never emits "//_app/"; "/" trims to empty and is served unrewritten.
		var bp = basePath.HasValue ? basePath.Value!.TrimEnd('/') : "";
		if (bp.Length == 0)
		{
			// The empty base path bypasses the cache and reads the file on every call, since there
			// is nothing to rewrite.
			return File.ReadAllText(_indexPath);
		}

		lock (_lock)
		{
			// The write time is read inside the lock so a rebuilt index.html replaces every cached
			// variant on its next request, one base path at a time.
			var writeTime = File.GetLastWriteTimeUtc(_indexPath);
			if (_cache.TryGetValue(bp, out var cached) && cached.WriteTimeUtc == writeTime)
			{
				return cached.Html;
			}

			var html = Rewrite(File.ReadAllText(_indexPath), bp);
			_cache[bp] = new CacheEntry { Html = html, WriteTimeUtc = writeTime };
			return html;
		}
	}

	/// <summary>
	/// Logs an error if the rewrite fails to apply the given base path - the tripwire for a SvelteKit
	/// upgrade that changes the inline __sveltekit base field shape and would otherwise fail silently
	/// (absolute asset paths break whenever a BasePath is set). A no-op for an empty
	/// base path, where the file is served verbatim and there is nothing to validate.
	/// </summary>
	public void ValidateRewrite(string? basePath)
	{
		if (string.IsNullOrEmpty(basePath))
		{
			return;
		}

		try
		{
			// Goes through GetHtml, so a successful check also primes the cache for this base
			// path.
			var html = GetHtml((PathString)basePath!);
			var escaped = Regex.Escape(basePath!);
			// Only the __sveltekit base field is checked; asset href/src rewrites are not verified
			// here.
			if (Regex.IsMatch(html, "base\\s*:\\s*\"" + escaped + "\""))
			{
				_logger.LogInformation("SPA index.html rewrite verified for base path {BasePath}", basePath);
			}
			else
			{
				_logger.LogError(
					"SPA index.html rewrite self-check FAILED for base path {BasePath}: the inline __sveltekit base field was not rewritten. A SvelteKit upgrade likely changed the index.html build format - update IndexHtmlBasePathService.",
					basePath);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "SPA index.html rewrite self-check failed for base path {BasePath}", basePath);
		}
	}

	internal static string Rewrite(string html, string basePath)
	{
		// The inline SvelteKit base field and the entry script's dynamic import both point at the root.
		html = SveltekitBaseRegex.Replace(html, $"$1\"{basePath}\"", count: 1);
		// Plain string replacement rewrites every occurrence, unlike the base field regex, which
		// stops after the first match.
		html = html.Replace("import(\"/_app/", $"import(\"{basePath}/_app/");
		foreach (var prefix in AssetPrefixes)
		{
			// Each prefix matches only a leading slash right after the quote, so already-relative
			// or external URLs are left untouched.
			html = html.Replace($"href=\"/{prefix}", $"href=\"{basePath}/{prefix}");
			html = html.Replace($"src=\"/{prefix}", $"src=\"{basePath}/{prefix}");
		}

		// The '<base href="">' and the stored theme key are scoped to the base path as well.
		html = html.Replace("<base href=\"\">", $"<base href=\"{basePath}/\">");
		// Prefixing the key keeps the theme of apps mounted under different base paths apart in a
		// shared origin's localStorage, e.g. "/a:theme" versus "/b:theme".
		html = html.Replace("localStorage.getItem('theme')", $"localStorage.getItem('{basePath}:theme')");
		return html;
	}
}
