using Agent.Models;

namespace Agent.Services;

/// <summary>
/// Centralized brand detection and resolution.
/// Determines which brand the application should run as based on:
/// --brand argument, AGENT_BRAND env, executable filename, then Cyririo default.
/// </summary>
public class BrandService
{
    /// <summary>
    /// Process-wide brand; the config paths used elsewhere (for example bots.yml) depend on it, so
    /// Initialize must run before those services are constructed.
    /// </summary>
    private static BrandService? _current;
    private static readonly Lock _lock = new();

    /// <summary>
    /// Gets the current BrandService instance. Must call Initialize() first.
    /// </summary>
    public static BrandService Current
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _current ?? throw new InvalidOperationException(
                    "BrandService has not been initialized. Call BrandService.Initialize() first.");
            }
        }
    }

    /// <summary>
    /// Initializes the brand service with the provided command-line arguments.
    /// </summary>
    public static BrandService Initialize(string[] args)
    {
        using (_lock.EnterScope())
        {
            // The first Initialize wins. Later calls, including the BrandConfig overload, return
            // the existing instance and ignore their arguments.
            _current ??= new BrandService(args);
            return _current;
        }
    }

    /// <summary>
    /// Initializes the brand service with a specific brand config (for testing).
    /// </summary>
    public static BrandService Initialize(BrandConfig brand)
    {
        using (_lock.EnterScope())
        {
            _current ??= new BrandService(brand);
            return _current;
        }
    }

    public BrandConfig CurrentBrand { get; }

    private BrandService(string[] args)
    {
        CurrentBrand = ResolveBrand(args);
    }

    private BrandService(BrandConfig brand)
    {
        CurrentBrand = brand;
    }

    private static BrandConfig ResolveBrand(string[] args)
    {
        // The loop stops one before the end, so a trailing "--brand" with no value is ignored. An
        // unrecognised value does not stop the scan; later flags and the remaining sources are
        // still tried.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--brand" || args[i] == "-b")
            {
                var brandName = args[i + 1].ToLowerInvariant();
                if (brandName == "meltera") return BrandConfig.Meltera;
                if (brandName == "cyririo") return BrandConfig.Cyririo;
            }
        }

        var envBrand = Environment.GetEnvironmentVariable("AGENT_BRAND");
        if (!string.IsNullOrEmpty(envBrand))
        {
            // Both the full name and the short name are accepted, ignoring case.
            if (envBrand.Equals("MelteraAgent", StringComparison.OrdinalIgnoreCase) ||
                envBrand.Equals("meltera", StringComparison.OrdinalIgnoreCase))
                return BrandConfig.Meltera;
            if (envBrand.Equals("CyririoAgent", StringComparison.OrdinalIgnoreCase) ||
                envBrand.Equals("cyririo", StringComparison.OrdinalIgnoreCase))
                return BrandConfig.Cyririo;
        }

        // Any failure reading the process path is swallowed so brand detection can fall through to
        // the default.
        try
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
            {
                var exeName = Path.GetFileNameWithoutExtension(exePath);
                if (exeName.Equals("MelteraAgent", StringComparison.OrdinalIgnoreCase))
                    return BrandConfig.Meltera;
                if (exeName.Equals("CyririoAgent", StringComparison.OrdinalIgnoreCase))
                    return BrandConfig.Cyririo;
            }
        }
        catch
        {
        }

        // Reached when no argument, variable or executable name matches.
        return BrandConfig.Cyririo;
    }

    public string GetEnvVar(string suffix)
    {
        // The prefix is always "AGENT_" whatever the brand; an unset variable yields an empty
        // string, never null.
        var key = $"AGENT_{suffix}";
        return Environment.GetEnvironmentVariable(key) ?? string.Empty;
    }

    public static string GetEnv(string suffix)
    {
        return Current.GetEnvVar(suffix);
    }

    /// <summary>
    /// Resolves a config directory within the project root using the current brand's folder name.
    /// </summary>
    public string GetConfigDir(string projectRoot)
    {
        return Path.Combine(projectRoot, CurrentBrand.FolderName);
    }

    /// <summary>
    /// Static convenience method — uses the current brand's folder name.
    /// </summary>
    public static string GetConfigDirectory(string projectRoot) => Current.GetConfigDir(projectRoot);

    /// <summary>
    /// Resolves a config file path within the project root using the current brand's folder name.
    /// </summary>
    public string GetConfigPath(string projectRoot, string fileName)
    {
        return Path.Combine(projectRoot, CurrentBrand.FolderName, fileName);
    }

    /// <summary>
    /// Static convenience method — uses the current brand's folder name.
    /// </summary>
    public static string GetConfigFilePath(string projectRoot, string fileName) => Current.GetConfigPath(projectRoot, fileName);

    /// <summary>
    /// Gets the docs URL for the current brand with an optional page path.
    /// </summary>
    public string GetDocsUrl(string page) => CurrentBrand.GetDocsUrl(page);

    /// <summary>
    /// Gets the URL for the current brand with an optional path.
    /// </summary>
    public string GetUrl(string path) => CurrentBrand.GetUrl(path);
}
