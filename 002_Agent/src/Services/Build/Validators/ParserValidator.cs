/*
 * Checks parser files line by line without a YAML schema. It tracks [ERROR] and [WARNING] block
 * tags on a stack, compiles each pattern line inside a block as a .NET regular expression, and
 * queues lines found outside any block. After the scan it reports unclosed blocks and then the
 * queued lines. Finally it copies every error, then every warning, into RawOutput, one per line.
 */
namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for parser configuration files.
/// </summary>
public class ParserValidator : IConfigValidator
{
    public string ConfigFileName => "*.parser";

    public ConfigValidationResult Validate(string projectRoot, string filePath)
    {
        var result = new ConfigValidationResult();
        var errorBuilder = new System.Text.StringBuilder();

        // A missing file is not an error, and the empty result is returned without RawOutput being
        // assigned.
        if (!File.Exists(filePath))
        {
            return result;
        }

        try
        {
            var lines = File.ReadAllLines(filePath);
            var fileName = System.IO.Path.GetFileName(filePath);

            // Track block structure
            var blockStack = new Stack<(string Type, int Line)>();
            // Stray lines are held back so that their warnings come after the unclosed-block
            // messages rather than in scan order.
            var patternsOutsideBlock = new List<(int Line, string Pattern)>();

            for (int i = 0; i < lines.Length; i++)
            {
                // Positions are reported 1-based, as an editor numbers lines.
                var lineNumber = i + 1;
                // Trimming lets indented tags and comments match. Because the comment check runs
                // on the trimmed line, a pattern that begins with # is skipped unless it is
                // wrapped in {{ }}.
                var line = lines[i].Trim();

                // Skip empty lines and comments
                if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                    continue;

                // Check for block tags
                if (line.Equals("[ERROR]", StringComparison.OrdinalIgnoreCase))
                {
                    // Blocks may nest, since a new opening tag is pushed whatever is on top; for
                    // example [WARNING] followed by [ERROR] leaves ERROR on top.
                    blockStack.Push(("ERROR", lineNumber));
                }
                else if (line.Equals("[WARNING]", StringComparison.OrdinalIgnoreCase))
                {
                    blockStack.Push(("WARNING", lineNumber));
                }
                else if (line.Equals("[/ERROR]", StringComparison.OrdinalIgnoreCase))
                {
                    if (blockStack.Count == 0)
                    {
                        result.Errors.Add($"Error: {fileName}: Unexpected [/ERROR] at line {lineNumber} with no matching [ERROR] (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                    }
                    else if (blockStack.Peek().Type != "ERROR")
                    {
                        // On a mismatch the stack is left as it is, so the open block stays open
                        // and is also reported as unclosed at the end unless its own closing tag
                        // appears later.
                        result.Errors.Add($"Error: {fileName}: Mismatched [/ERROR] at line {lineNumber}, expected [/{blockStack.Peek().Type}] (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                    }
                    else
                    {
                        blockStack.Pop();
                    }
                }
                else if (line.Equals("[/WARNING]", StringComparison.OrdinalIgnoreCase))
                {
                    if (blockStack.Count == 0)
                    {
                        // A stray or mismatched [/WARNING] is only a warning, while the same
                        // mistake with [/ERROR] is an error.
                        result.Warnings.Add($"Warning: {fileName}: Unexpected [/WARNING] at line {lineNumber} with no matching [WARNING] (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                    }
                    else if (blockStack.Peek().Type != "WARNING")
                    {
                        result.Warnings.Add($"Warning: {fileName}: Mismatched [/WARNING] at line {lineNumber}, expected [/{blockStack.Peek().Type}] (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                    }
                    else
                    {
                        blockStack.Pop();
                    }
                }
                // Check if line is a regex pattern
                else if (blockStack.Count > 0)
                {
                    // Inside a block - check if it's a regex
                    if (line.StartsWith("{{") && line.EndsWith("}}"))
                    {
                        // Extract and validate regex pattern
                        var pattern = line.Substring(2, line.Length - 4);
                        // Substring drops two characters at each end: {{\d+ errors}} becomes \d+
                        // errors, and {{}} becomes empty, which ValidateRegexPattern skips. Plain
                        // lines in the other branch are compiled as regexes too, so a literal such
                        // as Build (x86 fails as an unbalanced group.
                        ValidateRegexPattern(fileName, lineNumber, pattern, result);
                    }
                    else
                    {
                        // Plain text pattern - still valid inside block
                        ValidateRegexPattern(fileName, lineNumber, line, result);
                    }
                }
                else
                {
                    // Outside of blocks - might be an issue for parsers
                    patternsOutsideBlock.Add((lineNumber, line));
                }
            }

            // Check for unclosed blocks
            foreach (var block in blockStack)
            {
                if (block.Type == "ERROR")
                {
                    result.Errors.Add($"Error: {fileName}: Unclosed [{block.Type}] opened at line {block.Line} (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                }
                else
                {
                    result.Warnings.Add($"Warning: {fileName}: Unclosed [{block.Type}] opened at line {block.Line} (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                }
            }

            // Report patterns outside blocks as warnings
            foreach (var (line, pattern) in patternsOutsideBlock)
            {
                result.Warnings.Add($"Warning: {fileName}: Pattern outside of [ERROR]/[WARNING] block at line {line}: '{pattern}' (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
            }

            // Build raw output
            foreach (var error in result.Errors)
            {
                errorBuilder.AppendLine(error);
            }
            foreach (var warning in result.Warnings)
            {
                errorBuilder.AppendLine(warning);
            }

            result.RawOutput = errorBuilder.ToString();
        }
        catch (Exception ex)
        {
            // Any exception that escapes the scan, such as a failed file read, is recorded as a
            // failure error.
            result.Errors.Add($"Error: {System.IO.Path.GetFileName(filePath)} - Failed to validate: {ex.Message}");
            result.RawOutput = result.Errors[0];
        }

        return result;
    }

    /// <summary>
    /// Adds an error when the pattern does not parse as a regular expression; blank patterns are
    /// skipped.
    /// </summary>
    private void ValidateRegexPattern(string fileName, int lineNumber, string pattern, ConfigValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return;
        }

        try
        {
            // Try to create a regex with a short timeout to catch invalid patterns
            new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            result.Errors.Add($"Error: {fileName}: Invalid regex pattern '{pattern}' at line {lineNumber}: {ex.Message} (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
        }
    }
}
