/*
 * Copies bundled default files from the assembly's embedded resources into a brand directory at
 * startup. Brand files under the brand's own resource prefix are written only when they are
 * absent, so local edits survive. Brand-managed and shared files are rewritten whenever their
 * content differs from the embedded copy, ignoring line-ending differences. A resource that is not
 * embedded is logged as a warning and skipped, and brandDir must already exist because nothing
 * here creates it.
 */
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

public static class DefaultParsersService
{
    private static readonly string[] BrandFiles =
        ["output.parser", "build.parser", "deploy.parser"];

    // User-visible text that must follow the bundled copy when the product is
    // rebranded.
    private static readonly string[] BrandManagedFiles =
        ["README.md", "translation.txt"];

    private static readonly string[] SharedFiles =
        ["providers.yml"];

    public static void EnsureDefaultParsers(string brandDir, ILogger logger)
    {
        var asm = Assembly.GetExecutingAssembly();
        // Resource names are built as Agent.DefaultParsers.{brandName}.{fileName}, e.g. brand "X"
        // and build.parser give Agent.DefaultParsers.X.build.parser; shared files omit the brand
        // segment.
        var brandName = BrandService.Current.CurrentBrand.BrandName;

        foreach (var fileName in BrandFiles)
        {
            var resourcePath = $"Agent.DefaultParsers.{brandName}.{fileName}";
            var filePath = Path.Combine(brandDir, fileName);

            // An existing file, even an empty or edited one, is left untouched.
            if (File.Exists(filePath))
            {
                logger.LogDebug("Default file already exists: {FileName}", fileName);
                continue;
            }

            using var stream = asm.GetManifestResourceStream(resourcePath);
            if (stream == null)
            {
                logger.LogWarning("Embedded default resource not found: {ResourcePath}", resourcePath);
                continue;
            }

            using var reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            // The text is written as embedded, with File.WriteAllText's default encoding.
            File.WriteAllText(filePath, content);
            logger.LogInformation("Created default file: {FileName}", fileName);
        }

        // Brand-managed files overwrite stale text so rebranding takes effect on next startup.
        foreach (var fileName in BrandManagedFiles)
        {
            var resourcePath = $"Agent.DefaultParsers.{brandName}.{fileName}";
            var filePath = Path.Combine(brandDir, fileName);

            using var stream = asm.GetManifestResourceStream(resourcePath);
            if (stream == null)
            {
                logger.LogWarning("Embedded default resource not found: {ResourcePath}", resourcePath);
                continue;
            }

            using var reader = new StreamReader(stream);
            var embeddedText = reader.ReadToEnd();

            ReconcileManagedFile(filePath, embeddedText, fileName, logger);
        }

        foreach (var fileName in SharedFiles)
        {
            var resourcePath = $"Agent.DefaultParsers.{fileName}";
            var filePath = Path.Combine(brandDir, fileName);

            using var stream = asm.GetManifestResourceStream(resourcePath);
            if (stream == null)
            {
                logger.LogWarning("Embedded default resource not found: {ResourcePath}", resourcePath);
                continue;
            }

            using var reader = new StreamReader(stream);
            var embeddedText = reader.ReadToEnd();

            ReconcileManagedFile(filePath, embeddedText, fileName, logger);
        }
    }

    /// <summary>
    /// Writes the embedded text when the file is missing or its normalized content differs. An
    /// empty embedded resource skips the write, so a file is never blanked.
    /// </summary>
    private static void ReconcileManagedFile(string filePath, string embeddedText, string fileName, ILogger logger)
    {
        if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(embeddedText))
        {
            logger.LogWarning("Skipping reconciliation for {FileName} (missing path or embedded default)", fileName);
            return;
        }

        var embeddedNormalized = NormalizeLineEndings(embeddedText);
        string? currentNormalized = null;

        if (File.Exists(filePath))
        {
            var currentText = File.ReadAllText(filePath);
            currentNormalized = NormalizeLineEndings(currentText);
        }

        // A missing file leaves currentNormalized null, which always falls through to the write.
        if (currentNormalized != null && currentNormalized == embeddedNormalized)
        {
            logger.LogDebug("Managed file is up to date: {FileName}", fileName);
            return;
        }

        // The original embedded text is written, not the normalized copy, so the file keeps the
        // resource's own line endings.
        File.WriteAllText(filePath, embeddedText);
        logger.LogInformation("{FileName} updated to match bundled default", fileName);
    }

    private static string NormalizeLineEndings(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return content;
        }

        // "\r\n" is replaced first so each one becomes a single "\n" rather than two: "a\r\nb\rc"
        // gives "a\nb\nc".
        return content.Replace("\r\n", "\n").Replace("\r", "\n");
    }
}
