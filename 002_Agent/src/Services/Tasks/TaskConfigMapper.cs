using Agent.Controllers;
using Agent.Models;

namespace Agent.Services.Tasks;

/// <summary>
/// Converts the task REST API's <see cref="TaskConfigDto"/> into the
/// <see cref="TaskConfig"/> domain object.
/// </summary>
public static class TaskConfigMapper
{
    /// <summary>
    /// Maps the request DTO to a <see cref="TaskConfig"/>: a <c>none</c>/empty script type becomes
    /// no script, chat triggers are trimmed and blanks dropped, and schedule entries are copied.
    /// </summary>
    public static TaskConfig FromDto(TaskConfigDto dto)
    {
        TaskScriptConfig script = null;
        var scriptDto = dto.Script;
        if (scriptDto != null)
        {
            var scriptType = (scriptDto.Type ?? string.Empty).Trim();
            // A blank type or "none", in any case, means no script, and the path and timeout are
            // dropped with it.
            if (scriptType.Length > 0 && !scriptType.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                script = new TaskScriptConfig
                {
                    Type = scriptType.ToLowerInvariant(),
                    Path = scriptDto.Path ?? string.Empty,
                    TimeoutMinutes = scriptDto.TimeoutMinutes
                };
            }
        }

        return new TaskConfig
        {
            Title = dto.Title ?? string.Empty,
            Enabled = dto.Enabled,
            Script = script,
            Chat = (dto.Chat ?? string.Empty).Trim().ToLowerInvariant(),
            ChatTriggers = (dto.ChatTriggers ?? new List<string>())
                .Select(t => t?.Trim())
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList(),
            PassOutputPath = dto.PassOutputPath,
            LogExecution = dto.LogExecution,
            Model = dto.Model ?? string.Empty,
            Skill = dto.Skill ?? string.Empty,
            Prompt = dto.Prompt ?? string.Empty,
            Schedule = (dto.Schedule ?? new List<TaskScheduleEntryDto>())
                .Select(e => new TaskScheduleEntry
                {
                    Days = e?.Days ?? new List<int>(),
                    Times = e?.Times ?? new List<string>()
                })
                .ToList(),
            Timezone = dto.Timezone ?? string.Empty,
            Bot = dto.Bot ?? string.Empty
        };
    }
}
