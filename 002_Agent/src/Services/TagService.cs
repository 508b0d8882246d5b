/*
 * Keeps the list of default tags as JSON in a single Settings row and uses it to colour the tags
 * written on cards. Each database method opens its own service scope to get a CodeDbContext and
 * disposes it on return. Reading seeds the row with the built-in list the first time it is
 * missing, while adding and deleting load the list, change it in memory and write the whole list
 * back. Card tags are parsed from a comma- or space-separated string and matched to defaults
 * without regard to case.
 */
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.DTOs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;
using System.Text.Json;

namespace Agent.Services;

public class TagService
{
    /// <summary>
    /// Every read, write and reset goes through the row with this key.
    /// </summary>
    private const string DEFAULT_TAGS_KEY = "KanbanDefaultTags";
    private readonly ILogger<TagService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;

    public TagService(IServiceScopeFactory scopeFactory, ILogger<TagService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }
    
    /// <summary>
    /// The caller must dispose the returned scope, which also disposes the context; every caller
    /// does so with a using declaration.
    /// </summary>
    private (CodeDbContext context, IServiceScope scope) CreateContext()
    {
        var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        return (context, scope);
    }

    /// <summary>
    /// When no row exists, saves the built-in list through SaveDefaultTagsAsync in a separate scope
    /// and returns it. Any exception, including one rethrown by that save, is logged and answered
    /// with the built-in list instead.
    /// </summary>
    public async Task<List<TagDto>> GetDefaultTagsAsync()
    {
        try
        {
            var (context, scope) = CreateContext();
            using var _ = scope;
            var setting = await context.Settings
                .FirstOrDefaultAsync(s => s.Key == DEFAULT_TAGS_KEY);

            if (setting == null)
            {
                // Return default hardcoded tags if none are saved
                var defaultTags = GetInitialDefaultTags();
                await SaveDefaultTagsAsync(defaultTags);
                return defaultTags;
            }

            // A stored JSON "null" gives an empty list; a stored "[]" also gives an empty list and
            // is not reseeded, because the row exists.
            return JsonSerializer.Deserialize<List<TagDto>>(setting.Value) ?? new List<TagDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting default tags");
            return GetInitialDefaultTags();
        }
    }

    /// <summary>
    /// Inserts the row with ValueType "json" when missing, otherwise replaces its value and
    /// refreshes UpdatedAt; errors are logged and rethrown.
    /// </summary>
    public async Task SaveDefaultTagsAsync(List<TagDto> tags)
    {
        try
        {
            var (context, scope) = CreateContext();
            using var _ = scope;
            
            var existingSetting = await context.Settings
                .FirstOrDefaultAsync(s => s.Key == DEFAULT_TAGS_KEY);

            var tagsJson = JsonSerializer.Serialize(tags);

            if (existingSetting == null)
            {
                existingSetting = new DatabaseSetting
                {
                    Key = DEFAULT_TAGS_KEY,
                    Value = tagsJson,
                    ValueType = "json"
                };
                context.Add(existingSetting);
            }
            else
            {
                existingSetting.Value = tagsJson;
                existingSetting.UpdatedAt = DateTime.UtcNow;
                context.Update(existingSetting);
            }

            await context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving default tags");
            throw;
        }
    }

    /// <summary>
    /// Commits the delete in its own save before inserting; if the insert then fails, the row stays
    /// absent and the next GetDefaultTagsAsync reseeds it.
    /// </summary>
    public async Task ResetTagsToDefaultsAsync()
    {
        try
        {
            var (context, scope) = CreateContext();
            using var _ = scope;
            
            // Delete the setting to force regeneration with current defaults
            var setting = await context.Settings
                .FirstOrDefaultAsync(s => s.Key == DEFAULT_TAGS_KEY);
            
            if (setting != null)
            {
                context.Remove(setting);
                await context.SaveChangesAsync();
            }

            // Create new setting with current defaults
            var defaultTags = GetInitialDefaultTags();
            var tagsJson = JsonSerializer.Serialize(defaultTags);
            
            var newSetting = new DatabaseSetting
            {
                Key = DEFAULT_TAGS_KEY,
                Value = tagsJson,
                ValueType = "json",
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            
            context.Add(newSetting);
            await context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting tags to defaults");
            throw;
        }
    }

    /// <summary>
    /// Duplicate removal is case-sensitive, and a name with a space becomes two tags: "bug,
    /// Bug,,bug feature" gives bug, Bug, feature.
    /// </summary>
    public List<string> ParseTagsFromString(string? tagsString)
    {
        if (string.IsNullOrWhiteSpace(tagsString))
            return new List<string>();

        return tagsString.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(tag => tag.Trim())
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Joins with bare commas, so parsing the result gives the same list when no name contains a
    /// comma or space and names are distinct.
    /// </summary>
    public string TagsToString(List<string> tags)
    {
        return string.Join(",", tags);
    }

    /// <summary>
    /// Keeps the card's spelling but takes colours from the case-insensitive default match, falling
    /// back to light grey on black; "BUG,misc" gives BUG in bug colours and misc in grey. May seed
    /// defaults as a side effect.
    /// </summary>
    public async Task<List<TagDto>> GetTagsForCardAsync(string? cardTags)
    {
        var tagNames = ParseTagsFromString(cardTags);
        var defaultTags = await GetDefaultTagsAsync();
        
        return tagNames.Select(tagName =>
        {
            var defaultTag = defaultTags.FirstOrDefault(t => t.Name.Equals(tagName, StringComparison.OrdinalIgnoreCase));
            return new TagDto
            {
                Name = tagName,
                BackgroundColor = defaultTag?.BackgroundColor ?? "#e0e0e0",
                TextColor = defaultTag?.TextColor ?? "#000000"
            };
        }).ToList();
    }

    /// <summary>
    /// Builds a fresh list on each call, so callers can add to or remove from it freely.
    /// </summary>
    private List<TagDto> GetInitialDefaultTags()
    {
        return new List<TagDto>
        {
            new() { Name = "bug", BackgroundColor = "#fca5a5", TextColor = "#7f1d1d" },
            new() { Name = "done", BackgroundColor = "#dcfce7", TextColor = "#166534" },
            new() { Name = "tweak", BackgroundColor = "#fef3c7", TextColor = "#92400e" },
            new() { Name = "feature", BackgroundColor = "#dbeafe", TextColor = "#1e40af" },
            new() { Name = "idea", BackgroundColor = "#e5e7eb", TextColor = "#374151" },
            new() { Name = "sent", BackgroundColor = "#80ffff", TextColor = "#007777" }
        };
    }

    /// <summary>
    /// Unlike GetDefaultTagsAsync, neither seeds nor catches, so errors reach the caller; a missing
    /// row yields the built-in list, and the first add or delete stores it together with the
    /// change.
    /// </summary>
    private async Task<List<TagDto>> LoadDefaultTagsForUpdateAsync()
    {
        var (context, scope) = CreateContext();
        using var _ = scope;
        var setting = await context.Settings
            .FirstOrDefaultAsync(s => s.Key == DEFAULT_TAGS_KEY);

        if (setting == null)
            return GetInitialDefaultTags();

        return JsonSerializer.Deserialize<List<TagDto>>(setting.Value) ?? new List<TagDto>();
    }

    public async Task AddNewTagToDefaultsAsync(TagDto newTag)
    {
        var tags = await LoadDefaultTagsForUpdateAsync();
        
        // Check if tag already exists (case-insensitive)
        if (!tags.Any(t => t.Name.Equals(newTag.Name, StringComparison.OrdinalIgnoreCase)))
        {
            tags.Add(newTag);
            await SaveDefaultTagsAsync(tags);
        }
    }

    public async Task DeleteTagFromDefaultsAsync(string tagName)
    {
        var tags = await LoadDefaultTagsForUpdateAsync();
        // Only the first case-insensitive match is removed; when none matches, nothing is saved.
        var tagToRemove = tags.FirstOrDefault(t => t.Name.Equals(tagName, StringComparison.OrdinalIgnoreCase));
        
        if (tagToRemove != null)
        {
            tags.Remove(tagToRemove);
            await SaveDefaultTagsAsync(tags);
        }
    }
}
