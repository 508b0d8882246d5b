/*
 * Manages skill folders under the project's .claude/skills directory, where each skill is a
 * subfolder holding a SKILL.md whose YAML front matter, between two "---" lines, supplies the
 * description and other metadata. Every operation works from the one _skillsPath set in the
 * constructor. Reads list folders, parse SKILL.md through ParseSkillMetadata, and gather visible
 * files with EnumerateFilesRecursiveAsync. Create, paste and update check the skill name and each
 * file path before writing, and create and paste return the skill re-read through GetSkillAsync.
 * Export turns a skill into a path-to-content map, and import feeds that map back through
 * CreateSkillAsync.
 */
using Agent.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using System.Text.RegularExpressions;

namespace Agent.Services;

public class SkillsService
{
    /// <summary>
    /// Root folder for all skills, computed once from the project root; each skill name is joined
    /// directly onto it, which is why every public entry point checks the name first.
    /// </summary>
    private readonly string _skillsPath;
    private readonly ILogger<SkillsService> _logger;
    /// <summary>
    /// Used only to read front matter into a string-keyed dictionary; IgnoreUnmatchedProperties
    /// lets unexpected front matter content through without a type mismatch.
    /// </summary>
    private readonly IDeserializer _yamlDeserializer;

    /// <summary>
    /// The skills folder is created here if absent, so a fresh project lists zero skills rather
    /// than failing on a missing directory.
    /// </summary>
    public SkillsService(ProjectSettingsService projectSettingsService, ILogger<SkillsService> logger)
    {
        _logger = logger;
        var projectRoot = projectSettingsService.GetProjectRoot();
        _skillsPath = Path.Combine(projectRoot, ".claude", "skills");

        _logger.LogInformation("SkillsService constructed: ProjectRoot={ProjectRoot}, SkillsPath={SkillsPath}",
            projectRoot, _skillsPath);

        _yamlDeserializer = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        EnsureSkillsDirectoryExists();
    }

    private void EnsureSkillsDirectoryExists()
    {
        if (!Directory.Exists(_skillsPath))
        {
            Directory.CreateDirectory(_skillsPath);
            _logger.LogInformation("Created skills directory: {Path}", _skillsPath);
        }
    }
    
    public string GetSkillsPath()
    {
        return _skillsPath;
    }

    /// <summary>
    /// A subfolder without SKILL.md is skipped silently. Its Name is the folder name, not the front
    /// matter name, and its description falls back to "No description".
    /// </summary>
    public async Task<List<SkillListItem>> ListSkillsAsync()
    {
        var skills = new List<SkillListItem>();

        if (!Directory.Exists(_skillsPath))
        {
            return skills;
        }

        var skillDirectories = Directory.GetDirectories(_skillsPath);

        foreach (var skillDir in skillDirectories)
        {
            var skillName = Path.GetFileName(skillDir);
            var skillMdPath = Path.Combine(skillDir, "SKILL.md");

            if (File.Exists(skillMdPath))
            {
                try
                {
                    var content = await File.ReadAllTextAsync(skillMdPath);
                    var metadata = ParseSkillMetadata(content);

                    // Counts every file whose path below the skill folder has no segment starting
                    // with a dot, SKILL.md included. For example, "demo/.venv/lib/x.py" gives
                    // relative path ".venv/lib/x.py" and is excluded, while "demo/scripts/run.py"
                    // is counted.
                    var fileCount = Directory.GetFiles(skillDir, "*", SearchOption.AllDirectories)
                        .Count(f =>
                        {
                            // Skip files in hidden directories (e.g., .venv) and hidden files anywhere
                            var relativePath = f.Substring(skillDir.Length + 1);
                            return !relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                .Any(seg => seg.StartsWith("."));
                        });

                    skills.Add(new SkillListItem
                    {
                        Name = skillName,
                        Description = metadata.Description,
                        FileCount = fileCount
                    });
                }
                catch (Exception ex)
                {
                    // One unreadable skill is logged and left out; the other skills are still
                    // returned.
                    _logger.LogError(ex, "Failed to read skill: {SkillName}", skillName);
                }
            }
        }

        return skills;
    }

    /// <summary>
    /// Builds typeahead entries in which value and name are both the folder name, and source
    /// carries the whole SKILL.md text, front matter included, so a caller can use the skill
    /// without a second read.
    /// </summary>
    public async Task<List<object>> GetAvailableSkillsForTypeaheadAsync()
    {
        var skills = new List<object>();

        if (!Directory.Exists(_skillsPath))
        {
            return skills;
        }

        var skillDirectories = Directory.GetDirectories(_skillsPath);

        foreach (var skillDir in skillDirectories)
        {
            var skillName = Path.GetFileName(skillDir);
            var skillMdPath = Path.Combine(skillDir, "SKILL.md");

            if (File.Exists(skillMdPath))
            {
                try
                {
                    var content = await File.ReadAllTextAsync(skillMdPath);
                    var metadata = ParseSkillMetadata(content);

                    skills.Add(new
                    {
                        value = skillName,
                        name = skillName,
                        description = metadata.Description,
                        source = content // Store the full skill content for later use
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to read skill for typeahead: {SkillName}", skillName);
                }
            }
        }

        // Entries are sorted by folder name, so the order does not depend on directory
        // enumeration.
        return skills.OrderBy(s => ((dynamic)s).name).ToList();
    }

    /// <summary>
    /// Starts from the defaults (empty Name, "No description") and overwrites only the keys present
    /// in the front matter. Without a parsable front matter block, the defaults come back
    /// unchanged.
    /// </summary>
    private SkillMetadata ParseSkillMetadata(string skillMdContent)
    {
        var metadata = new SkillMetadata
        {
            Name = string.Empty,
            Description = "No description"
        };

        var lines = skillMdContent.Split('\n');
        var frontmatterStart = -1;
        var frontmatterEnd = -1;

        // The first line that trims to "---" marks the start, and the next one marks the end. Trim
        // also strips a trailing '\r' from CRLF files. For lines "---", "name: x", "description:
        // y", "---", start becomes 1 and end becomes 3.
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim() == "---")
            {
                if (frontmatterStart == -1)
                {
                    frontmatterStart = i + 1;
                }
                else
                {
                    frontmatterEnd = i;
                    break;
                }
            }
        }

        // Needs at least one line between the markers: "---" directly followed by "---" gives
        // start 1 and end 1, so parsing is skipped. The opening marker need not be the first line
        // of the file.
        if (frontmatterStart > 0 && frontmatterEnd > frontmatterStart)
        {
            try
            {
                // With start 1 and end 3, this takes the two lines at indexes 1 and 2 and rejoins
                // them with '\n' for the YAML parser.
                var frontmatterLines = lines.Skip(frontmatterStart).Take(frontmatterEnd - frontmatterStart);
                var frontmatterYaml = string.Join('\n', frontmatterLines);
                
                var frontmatter = _yamlDeserializer.Deserialize<Dictionary<string, object>>(frontmatterYaml);
                
                // Keys are matched exactly as written, including the hyphenated "allowed-tools". A
                // key present with a null value falls back to the same default as a missing key.
                if (frontmatter.TryGetValue("name", out var name))
                {
                    metadata.Name = name?.ToString() ?? string.Empty;
                }
                
                if (frontmatter.TryGetValue("description", out var desc))
                {
                    metadata.Description = desc?.ToString() ?? "No description";
                }
                
                if (frontmatter.TryGetValue("allowed-tools", out var tools))
                {
                    metadata.AllowedTools = tools?.ToString() ?? string.Empty;
                }
                
                if (frontmatter.TryGetValue("model", out var model))
                {
                    metadata.Model = model?.ToString() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Malformed YAML, or front matter that yields no dictionary, is logged as a
                // warning, and the defaults and any fields already set are returned.
                _logger.LogWarning(ex, "Failed to parse skill metadata");
            }
        }

        return metadata;
    }

    private async Task<List<SkillFile>> GetSkillFilesAsync(string skillPath)
    {
        var files = new List<SkillFile>();

        await EnumerateFilesRecursiveAsync(skillPath, skillPath, files);

        return files;
    }

    /// <summary>
    /// Walks depth-first and visits subfolders before the current folder's own files, so nested
    /// files come before root files such as SKILL.md. Hidden folders are not entered at all, and
    /// their files are never read.
    /// </summary>
    private async Task EnumerateFilesRecursiveAsync(string basePath, string currentPath, List<SkillFile> files)
    {
        var directories = Directory.GetDirectories(currentPath);
        foreach (var dir in directories)
        {
            var dirName = Path.GetFileName(dir);
            // Skip hidden directories (e.g., .venv)
            if (dirName.StartsWith("."))
            {
                continue;
            }
            await EnumerateFilesRecursiveAsync(basePath, dir, files);
        }

        var fileNames = Directory.GetFiles(currentPath);
        foreach (var filePath in fileNames)
        {
            var fileName = Path.GetFileName(filePath);
            // Skip hidden files (e.g., .DS_Store)
            if (fileName.StartsWith("."))
            {
                continue;
            }

            try
            {
                // The path is made relative to the skill root and given forward slashes (for
                // example "scripts\run.py" becomes "scripts/run.py"), the separator
                // ValidateSkillFilePath splits on.
                var relativePath = Path.GetRelativePath(basePath, filePath).Replace('\\', '/');
                var content = await File.ReadAllTextAsync(filePath);
                files.Add(new SkillFile
                {
                    Path = relativePath,
                    Content = content
                });
            }
            catch (Exception ex)
            {
                // An unreadable file is logged and omitted, so a skill can come back with fewer
                // files than it has on disk.
                _logger.LogError(ex, "Failed to read file: {FilePath}", filePath);
            }
        }
    }

    /// <summary>
    /// Returns null for an invalid name, a missing folder, or a folder without SKILL.md. Name is
    /// taken from the argument, and Metadata comes from SKILL.md's front matter.
    /// </summary>
    public async Task<Skill?> GetSkillAsync(string name)
    {
        if (!ValidateSkillName(name))
        {
            return null;
        }

        var skillPath = Path.Combine(_skillsPath, name);

        if (!Directory.Exists(skillPath))
        {
            return null;
        }

        var skillMdPath = Path.Combine(skillPath, "SKILL.md");

        if (!File.Exists(skillMdPath))
        {
            return null;
        }

        var content = await File.ReadAllTextAsync(skillMdPath);
        var metadata = ParseSkillMetadata(content);
        var files = await GetSkillFilesAsync(skillPath);

        return new Skill
        {
            Name = name,
            Metadata = metadata,
            Files = files
        };
    }

    /// <summary>
    /// Throws ArgumentException for a bad name and InvalidOperationException if the folder already
    /// exists. Requested files are written in list order, so a duplicate path ends with the last
    /// entry's content.
    /// </summary>
    public async Task<Skill> CreateSkillAsync(CreateSkillRequest request)
    {
        if (!ValidateSkillName(request.Name))
        {
            throw new ArgumentException("Invalid skill name");
        }

        var skillPath = Path.Combine(_skillsPath, request.Name);

        if (Directory.Exists(skillPath))
        {
            throw new InvalidOperationException($"Skill '{request.Name}' already exists");
        }

        // Paths are checked here, before the folder exists, so a rejected request leaves no empty
        // skill folder behind.
        if (request.Files.Any(f => f.Path == "SKILL.md"))
        {
            foreach (var file in request.Files)
            {
                if (!ValidateSkillFilePath(file.Path))
                {
                    throw new ArgumentException($"Invalid file path: {file.Path}");
                }
            }
        }

        Directory.CreateDirectory(skillPath);
        var skillMdPath = Path.Combine(skillPath, "SKILL.md");

        // When SKILL.md is absent from the request, only the default SKILL.md is written and every
        // other requested file is dropped. When it is present, a path failing validation throws
        // before the folder is created.
        if (request.Files.Count == 0 || !request.Files.Any(f => f.Path == "SKILL.md"))
        {
            var defaultContent = $"---\nname: {request.Name}\ndescription: New skill\n---\n\n# {request.Name}\n\nDescribe your skill here.";
            await File.WriteAllTextAsync(skillMdPath, defaultContent);
        }
        else
        {
            foreach (var file in request.Files)
            {
                if (!ValidateSkillFilePath(file.Path))
                {
                    throw new ArgumentException($"Invalid file path: {file.Path}");
                }

                var filePath = Path.Combine(skillPath, file.Path);
                var directory = Path.GetDirectoryName(filePath);
                if (directory != null && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                await File.WriteAllTextAsync(filePath, file.Content);
            }
        }

        _logger.LogInformation("Created skill: {SkillName}", request.Name);

        // The result is re-read from disk, so it holds what was actually written, including a
        // default SKILL.md.
        return await GetSkillAsync(request.Name)
            ?? throw new InvalidOperationException("Failed to create skill");
    }

    /// <summary>
    /// Replaces the skill's visible content with exactly the requested file set. An empty list
    /// removes every visible file, SKILL.md included, after which GetSkillAsync returns null for
    /// this name.
    /// </summary>
    public async Task UpdateSkillAsync(string name, UpdateSkillRequest request)
    {
        if (!ValidateSkillName(name))
        {
            throw new ArgumentException("Invalid skill name");
        }

        var skillPath = Path.Combine(_skillsPath, name);

        if (!Directory.Exists(skillPath))
        {
            throw new DirectoryNotFoundException($"Skill '{name}' not found");
        }

        foreach (var file in request.Files)
        {
            if (!ValidateSkillFilePath(file.Path))
            {
                throw new ArgumentException($"Invalid file path: {file.Path}");
            }
        }

        // Every visible file on disk that the request does not list is deleted; hidden ones such
        // as a .venv tree, which GetSkillAsync never returns, are kept. Request paths are
        // validated first, so a request that fails validation removes nothing.
        var existingFiles = Directory.GetFiles(skillPath, "*", SearchOption.AllDirectories)
            .Where(f => !Path.GetRelativePath(skillPath, f)
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Any(seg => seg.StartsWith(".")))
            .ToArray();
        // Membership is an exact string comparison between these combined paths and the paths
        // returned by Directory.GetFiles.
        var requestFilePaths = request.Files.Select(f => Path.Combine(skillPath, f.Path)).ToHashSet();

        foreach (var existingFile in existingFiles)
        {
            if (!requestFilePaths.Contains(existingFile))
            {
                File.Delete(existingFile);
                _logger.LogInformation("Deleted file: {FilePath}", existingFile);
            }
        }

        // Every requested file is written whether or not it changed, and any missing subfolders
        // are created first.
        foreach (var file in request.Files)
        {
            if (!ValidateSkillFilePath(file.Path))
            {
                throw new ArgumentException($"Invalid file path: {file.Path}");
            }

            var filePath = Path.Combine(skillPath, file.Path);
            var directory = Path.GetDirectoryName(filePath);
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            await File.WriteAllTextAsync(filePath, file.Content);
        }

        _logger.LogInformation("Updated skill: {SkillName}", name);
    }

    /// <summary>
    /// Unlike CreateSkillAsync, this does not reject an existing folder: requested files overwrite
    /// their counterparts and unlisted files stay in place. All paths are validated before anything
    /// is created.
    /// </summary>
    public async Task<Skill> PasteSkillAsync(PasteSkillRequest request)
    {
        if (!ValidateSkillName(request.Name))
        {
            throw new ArgumentException("Invalid skill name");
        }

        var filesToWrite = request.Files ?? new List<SkillFile>();

        if (filesToWrite.Count == 0)
        {
            throw new ArgumentException("Skill has no files");
        }

        foreach (var file in filesToWrite)
        {
            if (!ValidateSkillFilePath(file.Path))
            {
                throw new ArgumentException($"Invalid file path: {file.Path}");
            }
        }

        var skillPath = Path.Combine(_skillsPath, request.Name);
        Directory.CreateDirectory(skillPath);

        foreach (var file in filesToWrite)
        {
            var filePath = Path.Combine(skillPath, file.Path);
            var directory = Path.GetDirectoryName(filePath);
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // A file with null content is written as an empty file.
            await File.WriteAllTextAsync(filePath, file.Content ?? string.Empty);
        }

        // Ensure SKILL.md exists
        var skillMdPath = Path.Combine(skillPath, "SKILL.md");
        // Runs after the requested files are written, so a pasted SKILL.md is never replaced. The
        // default is added only when the paste did not include one and none was already on disk.
        if (!File.Exists(skillMdPath))
        {
            var defaultContent = $"---\nname: {request.Name}\ndescription: New skill\n---\n\n# {request.Name}\n\nDescribe your skill here.";
            await File.WriteAllTextAsync(skillMdPath, defaultContent);
        }

        _logger.LogInformation("Pasted skill: {SkillName}", request.Name);

        return await GetSkillAsync(request.Name)
            ?? throw new InvalidOperationException("Failed to paste skill");
    }

    /// <summary>
    /// Removes the whole folder, hidden files and folders included. The method awaits nothing, so
    /// it finishes synchronously inside the returned task.
    /// </summary>
    public async Task DeleteSkillAsync(string name)
    {
        if (!ValidateSkillName(name))
        {
            throw new ArgumentException("Invalid skill name");
        }

        var skillPath = Path.Combine(_skillsPath, name);

        if (!Directory.Exists(skillPath))
        {
            throw new DirectoryNotFoundException($"Skill '{name}' not found");
        }

        Directory.Delete(skillPath, recursive: true);
        _logger.LogInformation("Deleted skill: {SkillName}", name);
    }

    /// <summary>
    /// Any case in which GetSkillAsync returns null, including an invalid name or a missing
    /// SKILL.md, surfaces as DirectoryNotFoundException, so a completed call never returns null.
    /// </summary>
    public async Task<SkillExport?> ExportSkillAsync(string name)
    {
        var skill = await GetSkillAsync(name);
        if (skill == null)
        {
            throw new DirectoryNotFoundException($"Skill '{name}' not found");
        }

        var files = new Dictionary<string, string>();
        foreach (var file in skill.Files)
        {
            // Keys are the forward-slash relative paths from GetSkillAsync, so they are unique and
            // the indexer never overwrites an entry.
            files[file.Path] = file.Content;
        }

        return new SkillExport
        {
            Name = skill.Name,
            Description = skill.Metadata.Description,
            Files = files,
            ExportedAt = DateTime.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// Uses the same skill set as ListSkillsAsync. A skill that fails to export is logged and left
    /// out, so the result can be shorter than the list.
    /// </summary>
    public async Task<List<SkillExport>> ExportAllSkillsAsync()
    {
        var skillsList = await ListSkillsAsync();
        var exports = new List<SkillExport>();

        foreach (var skill in skillsList)
        {
            try
            {
                var export = await ExportSkillAsync(skill.Name);
                // The null-forgiving operator is sound here because ExportSkillAsync throws
                // instead of returning null.
                exports.Add(export!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting skill: {SkillName}", skill.Name);
            }
        }

        return exports;
    }

    /// <summary>
    /// Imports never overwrite: the name is validated later inside CreateSkillAsync, so an invalid
    /// exported name throws ArgumentException there.
    /// </summary>
    public async Task<Skill> ImportSkillAsync(SkillExport export)
    {
        var skillName = export.Name;

        if (Directory.Exists(Path.Combine(_skillsPath, skillName)))
        {
            // The suffix is a hyphen plus a 14-digit UTC timestamp, 15 characters in all. A name
            // of 50 or more characters then exceeds the 64-character limit and is rejected. Two
            // clashing imports within the same second produce the same name, and the second one
            // throws "already exists".
            skillName = $"{skillName}-{DateTime.UtcNow:yyyyMMddHHmmss}";
        }

        var files = export.Files.Select(kvp => new SkillFile
        {
            Path = kvp.Key,
            Content = kvp.Value
        }).ToList();

        var request = new CreateSkillRequest
        {
            Name = skillName,
            Files = files
        };

        // Going through CreateSkillAsync means an export without a SKILL.md entry is stored as the
        // default SKILL.md alone, and its other files are dropped.
        var skill = await CreateSkillAsync(request);

        return skill;
    }

    /// <summary>
    /// Imports run one at a time in input order. A failed import is logged and skipped, and only
    /// the skills that succeeded are returned.
    /// </summary>
    public async Task<List<Skill>> ImportSkillsAsync(List<SkillExport> exports)
    {
        var importedSkills = new List<Skill>();

        foreach (var export in exports)
        {
            try
            {
                var skill = await ImportSkillAsync(export);
                importedSkills.Add(skill);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing skill: {SkillName}", export.Name);
            }
        }

        return importedSkills;
    }

    /// <summary>
    /// Accepts 1 to 64 characters drawn from lowercase letters, digits, '-', '_' and '.', and
    /// rejects "." and "..". For example, "my_skill.v2" passes, while "My-Skill" fails on its
    /// uppercase letters.
    /// </summary>
    private bool ValidateSkillName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (name.Length > 64)
        {
            return false;
        }

        if (name == "." || name == "..")
        {
            return false;
        }

        return Regex.IsMatch(name, @"^[a-z0-9\-_.]+$");
    }

    private bool ValidateSkillFilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Only '/' is treated as a separator. A leading, trailing or doubled slash produces an
        // empty segment, which is rejected.
        var segments = path.Split('/');
        foreach (var segment in segments)
        {
            if (string.IsNullOrWhiteSpace(segment))
            {
                return false;
            }

            // Each segment is a base name of letters, digits, '_' or '-', with at most one
            // alphanumeric extension. "scripts/run.py" and "SKILL.md" pass, while ".env", "..",
            // "a.tar.gz" and "a\b" fail, so no segment can climb out of the skill folder or name a
            // hidden file.
            if (!Regex.IsMatch(segment, @"^[a-zA-Z0-9_-]+(\.[a-zA-Z0-9]+)?$"))
            {
                return false;
            }
        }

        return true;
    }
}
