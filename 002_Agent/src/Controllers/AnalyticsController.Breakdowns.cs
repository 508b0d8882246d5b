using Agent.Data;
using Agent.Helpers;
using Agent.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;

namespace Agent.Controllers;

/// <summary>
/// Statistics and breakdown helpers of the overview.
/// </summary>
public partial class AnalyticsController : ControllerBase
{
    // Median of the values; callers pass a non-empty list.
    private static double ComputeMedian(List<double> values) => ComputePercentile(values, 50);

    // p-th percentile with linear interpolation between the two nearest ranks, so the 50th of
    // an even count is the mean of the two middle values.
    private static double ComputePercentile(List<double> values, int percentile)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var rank = (sorted.Count - 1) * percentile / 100.0;
        var lower = (int)Math.Floor(rank);
        var upper = (int)Math.Ceiling(rank);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower);
    }

    // Chats carry no project of their own: the database belongs to one project, so its chats form
    // one group under the project's name.
    private async Task<List<BreakdownItem>> GetProjectBreakdown(IQueryable<Chat> chatsQuery)
    {
        var projectName = _projectSettingsService.GetProjectName();
        return Breakdown(await chatsQuery.ToListAsync(), c => projectName);
    }

    private async Task<List<BreakdownItem>> GetSkillBreakdown(IQueryable<Chat> chatsQuery)
    {
        return Breakdown(await chatsQuery.ToListAsync(), c => ChatSkills.Resolve(c.Skill));
    }

    private async Task<List<BreakdownItem>> GetModelBreakdown(IQueryable<Chat> chatsQuery)
    {
        return Breakdown(await chatsQuery.ToListAsync(), c => string.IsNullOrEmpty(c.Model) ? "default" : c.Model);
    }

    private static List<BreakdownItem> Breakdown(List<Chat> chats, Func<Chat, string> key)
    {
        return chats
            .GroupBy(key)
            .Select(g => new BreakdownItem
            {
                Name = g.Key,
                Chats = g.Count(),
                Cost = g.Sum(c => c.TotalCost),
                Prompts = g.Sum(c => c.Prompts),
                Messages = g.Sum(c => c.MessageCount),
                Tokens = g.Sum(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens)
            })
            .OrderByDescending(b => b.Cost)
            .ToList();
    }
}
