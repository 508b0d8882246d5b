namespace Agent.Models;

/// <summary>
/// Brand configuration for white-labeling the Agent.
/// Each brand has its own product name, paths, and website.
/// </summary>
public class BrandConfig
{
    /// <summary>Environment variable prefix.</summary>
    public const string EnvVarPrefix = "AGENT_";

    /// <summary>Cyririo Agent brand.</summary>
    public static readonly BrandConfig Cyririo = new BrandConfig(
        brandName: "cyririo",
        productName: "Cyririo Agent",
        exeName: "CyririoAgent",
        folderName: ".cyririo",
        envPrefix: "CYRIRIO",
        websiteDomain: "cyririo.example",
        locale: "en-US"
    );

    /// <summary>Meltera Agent - Russian brand.</summary>
    public static readonly BrandConfig Meltera = new BrandConfig(
        brandName: "meltera",
        productName: "Meltera Agent",
        exeName: "MelteraAgent",
        folderName: ".meltera",
        envPrefix: "MELTERA",
        websiteDomain: "meltera.example",
        locale: "ru-RU"
    );

    public string BrandName { get; }
    public string ProductName { get; }
    public string ExeName { get; }
    public string FolderName { get; }
    public string EnvPrefix { get; }
    public string WebsiteDomain { get; }
    public string Locale { get; }
    public string DocumentationBase { get; }

    public BrandConfig(string brandName, string productName, string exeName,
                       string folderName, string envPrefix, string websiteDomain, string locale)
    {
        BrandName = brandName;
        ProductName = productName;
        ExeName = exeName;
        FolderName = folderName;
        EnvPrefix = envPrefix;
        WebsiteDomain = websiteDomain;
        Locale = locale;
        // Built once from the domain; GetDocsUrl adds "/page" after it.
        DocumentationBase = $"https://{websiteDomain}/agents/agent/docs";
    }

    /// <summary>
    /// Returns a documentation URL for the given page key.
    /// Example: "getting-started" -> "https://cyririo.example/agents/agent/docs/getting-started"
    /// </summary>
    public string GetDocsUrl(string page) => $"{DocumentationBase}/{page}";

    /// <summary>
    /// Product name without the brand name prefix for About page display.
    /// Example: "Cyririo Agent" -> "Agent"
    /// </summary>
    public string BaseProductName =>
        ProductName.StartsWith(BrandName, StringComparison.OrdinalIgnoreCase)
            ? ProductName.Substring(BrandName.Length).Trim()
            : ProductName;

    /// <summary>
    /// Returns the full URL for a page on the brand's website.
    /// </summary>
    public string GetUrl(string path) => $"https://{WebsiteDomain}/{path}";
}
