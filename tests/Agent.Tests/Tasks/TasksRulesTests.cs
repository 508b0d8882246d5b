/*
 * Checks the pure rules behind tasks, builds and deploys by calling them directly. These rules are
 * schedule calculation and formatting, the chat-start condition, build output parsing with
 * replacements, and the tasks.yml and deploy.yml validators. The parser and validator tests write
 * their input files into the shared server fixture's project folder under .cyririo. The parser
 * itself is resolved from the server's services.
 */
using Agent.Models;
using Agent.Services.Build;
using Agent.Services.Build.Validators;
using Agent.Services.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Agent.Tests.Tasks;

/// <summary>
/// The rules the task, build and deploy jobs rest on: schedule calculation, chat conditions,
/// parser rules and validator messages.
/// </summary>
[Collection("server")]
public class TasksRulesTests(ServerFixture server)
{
    /// <summary>
    /// Builds a task config with a timezone and a list of schedule blocks.
    /// </summary>
    private static TaskConfig Task(string timezone, params TaskScheduleEntry[] schedule) => new() { Timezone = timezone, Schedule = schedule.ToList() };

    /// <summary>
    /// Builds one schedule block, in which days count from Monday as 0.
    /// </summary>
    private static TaskScheduleEntry At(int[] days, params string[] times) => new() { Days = days.ToList(), Times = times.ToList() };

    [Fact]
    public void The_next_run_is_the_earliest_future_slot_of_all_blocks_in_the_task_timezone()
    {
        // 2026-12-14 is a Monday (day 0).
        var monday10 = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);
        // At Monday 10:00 the 10:00 slot does not count as the next run, so 11:30 from the third
        // block wins. The "9:5" entry has no effect on the result.
        var task = Task("UTC", At([0], "09:00", "10:00"), At([2], "08:00"), At([0], "9:5", "11:30"));
        Assert.Equal(new DateTime(2026, 12, 14, 11, 30, 0, DateTimeKind.Utc), ScheduleCalculator.GetNextOccurrenceUtc(task, monday10));
        // At Monday 12:00 no Monday slot is left and Tuesday has no block. The next run is
        // therefore Wednesday (day 2) at 08:00, on Dec 16.
        Assert.Equal(new DateTime(2026, 12, 16, 8, 0, 0, DateTimeKind.Utc), ScheduleCalculator.GetNextOccurrenceUtc(task, monday10.AddHours(2)));
        // The only slot, Monday 09:00, has passed, so the next run is a week later, on Dec 21.
        Assert.Equal(new DateTime(2026, 12, 21, 9, 0, 0, DateTimeKind.Utc), ScheduleCalculator.GetNextOccurrenceUtc(Task("UTC", At([0], "09:00")), monday10));

        // 09:00 in Kolkata (UTC+05:30) on Tuesday is 03:30 UTC.
        Assert.Equal(new DateTime(2026, 12, 15, 3, 30, 0, DateTimeKind.Utc), ScheduleCalculator.GetNextOccurrenceUtc(Task("Asia/Kolkata", At([1], "09:00")), monday10));
        // A time of 25:00 yields no occurrence at all, so the method returns null.
        Assert.Null(ScheduleCalculator.GetNextOccurrenceUtc(Task("UTC", At([0], "25:00")), monday10));
        // Days 2, 0, 1 and 4 are sorted and the run 0–2 becomes "Mon–Wed". Times are sorted, and
        // "9:00" merges with "09:00". Each block is then joined to the next with " + ".
        Assert.Equal("Mon–Wed, Fri at 09:00 and 17:30 + Sun at 12:00", ScheduleCalculator.FormatSchedule(Task("UTC", At([2, 0, 1, 4], "17:30", "09:00", "9:00"), At([6], "12:00"))));
    }

    [Fact]
    public void The_chat_condition_follows_the_mode_and_the_script_result()
    {
        var failed = new TaskScriptResult { Started = true, ExitCode = 2, CombinedOutput = "Disk FULL on /var" };
        var clean = new TaskScriptResult { Started = true, ExitCode = 0 };
        Assert.True(TaskChatCondition.ShouldStartChat(new TaskConfig { Chat = "nonzero-exit" }, failed));
        // In nonzero-exit mode, a null script result never starts a chat.
        Assert.False(TaskChatCondition.ShouldStartChat(new TaskConfig { Chat = "nonzero-exit" }, null!));
        // The trigger " full " matches "FULL" in the output, so triggers are matched ignoring
        // surrounding spaces and letter case.
        Assert.True(TaskChatCondition.ShouldStartChat(new TaskConfig { Chat = "contains", ChatTriggers = [" full "] }, failed));
        Assert.False(TaskChatCondition.ShouldStartChat(new TaskConfig { Chat = "contains", ChatTriggers = ["full"] }, clean));
        Assert.True(TaskChatCondition.ShouldStartChat(new TaskConfig { Chat = "not-contains", ChatTriggers = ["full"] }, clean));
        Assert.False(TaskChatCondition.ShouldStartChat(new TaskConfig { Chat = "non-empty-output" }, clean));
        // An unknown chat mode starts a chat.
        Assert.True(TaskChatCondition.ShouldStartChat(new TaskConfig { Chat = "bogus" }, clean));
    }

    [Fact]
    public void Build_parser_reads_error_and_warning_blocks_and_applies_replacements()
    {
        // The parser file has a comment line, an ERROR block whose braced rule matches lines
        // beginning "ERR ", and a WARNING block matching "WARN".
        File.WriteAllText(Path.Combine(server.ProjectPath, ".cyririo", "build.parser"),
            "# rules\n[ERROR]\n{{^ERR }}\n[/ERROR]\n[WARNING]\nWARN\n[/WARNING]\n");
        var parser = server.Factory.Services.GetRequiredService<BuildParser>();
        // The replacement turns "fail: three" into "ERR three" before the rules run, so that line
        // counts as an error. The "\r" is dropped and the leading spaces of "  WARN two" are
        // trimmed.
        var (errors, warnings) = parser.ParseOutput("ERR one\r\nok\n  WARN two\nfail: three",
            [new BuildReplacement { Pattern = "^fail:", Replacement = "ERR" }]);
        // The comment line is not counted, so only the two rules are.
        Assert.Equal(2, parser.RuleCount);
        Assert.Equal(["ERR one", "ERR three"], errors);
        Assert.Equal(["WARN two"], warnings);
    }

    [Fact]
    public void The_tasks_validator_names_each_problem_of_a_task()
    {
        var file = Path.Combine(server.ProjectPath, ".cyririo", "tasks-check.yml");
        // A single task that breaks many rules at once, including an id with capitals, a bad chat
        // mode and script type, a zero timeout, day 7, the time "9:00", an unknown timezone and an
        // unknown key.
        File.WriteAllText(file, "tasks:\n  Bad_Id:\n    title: x\n    chat: sometimes\n    script:\n      type: ruby\n      path: missing.rb\n      timeoutMinutes: 0\n    schedule:\n      - days: [7]\n        times: ['9:00']\n    timezone: Mars/Base\n    colour: red\n");
        var result = new TasksYmlValidator().Validate(server.ProjectPath, file);
        string[] expected =
        [
            "Unknown key 'colour' in task 'Bad_Id'",
            "Invalid task id 'Bad_Id'",
            "'tasks.Bad_Id.script.type' value 'ruby' is invalid",
            "'tasks.Bad_Id.script.path' value 'missing.rb' does not exist",
            "'tasks.Bad_Id.script.timeoutMinutes' value 0 is invalid",
            "'tasks.Bad_Id.chat' value 'sometimes' is invalid",
            "'tasks.Bad_Id.model' is required",
            "'tasks.Bad_Id.prompt' is required",
            "'tasks.Bad_Id.schedule[0].days' value 7",
            "'tasks.Bad_Id.schedule[0].times' value '9:00'",
        ];
        // The counts match, so there is exactly one error per expected message and no extra
        // errors.
        Assert.Equal(expected.Length, result.Errors.Count);
        Assert.All(expected, e => Assert.Contains(result.Errors, error => error.Contains(e)));
        // The unknown timezone produces only a warning that the host's local timezone will be
        // used, not an error.
        Assert.Contains("the host's local timezone will be used", Assert.Single(result.Warnings));
    }

    [Fact]
    public void A_valid_deploy_file_with_a_map_value_and_an_alias_gives_no_warnings()
    {
        var file = Path.Combine(server.ProjectPath, ".cyririo", "deploy-check.yml");
        // The api entry's method uses the YAML alias *m to reuse web's anchored value docker.
        // Web's buildargs is given as a map.
        File.WriteAllText(file, "deploy:\n  web:\n    method: &m docker\n    buildargs:\n      VERSION: '1'\n    imagename: web\n  api:\n    method: *m\n    imagename: api\n    containername: api\n");
        var result = new DeployYmlValidator().Validate(server.ProjectPath, file);
        Assert.Empty(result.Errors);
        Assert.Empty(result.Warnings);
    }
}
