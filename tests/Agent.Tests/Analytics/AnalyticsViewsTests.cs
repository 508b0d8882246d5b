/*
 * Runs the analytics HTTP routes against a shared test server and checks each figure against
 * numbers worked out by hand from a few known chats. Most tests call ArrangeAsync, which stores
 * three chats from a fixed week only once. They then read views under /api/analytics through an
 * authorized client. The other tests add their own chats, either on isolated days or relative to
 * the current time. Tests that look at recent windows compare figures before and after their
 * insert, because the server keeps the chats of every test in the collection.
 */
using System.Net;
using System.Text.Json;
using Agent.Data;
using Agent.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Agent.Tests.Analytics.AnalyticsStand;

namespace Agent.Tests.Analytics;

/// <summary>
/// The dashboard views over three chats of March 2021 (2021-03-01 is a Monday), arranged once for
/// the class (the tests of a class run one after another).
/// </summary>
[Collection("server")]
public class AnalyticsViewsTests(ServerFixture server)
{
    /// <summary>
    /// The first fixed chat is at 10:15 on the Tuesday and the second is 30 minutes later, so both
    /// fall into hour bucket 10. The third chat is at 22:00 on the Thursday.
    /// </summary>
    private static readonly DateTime Tue10 = new(2021, 3, 2, 10, 15, 0, DateTimeKind.Utc);

    /// <summary>
    /// This task is shared by every instance of the class: the ??= starts AddAsync only on the
    /// first call, and every later call awaits the same task, so the three chats are stored once.
    /// </summary>
    private static Task? arranged;

    /// <summary>
    /// This method is called at the start of each test that reads the fixed chats, so those tests
    /// work in any order. Each call returns a fresh authorized client.
    /// </summary>
    private async Task<HttpClient> ArrangeAsync()
    {
        await (arranged ??= AddAsync(server,
            NewChat(Tue10, 1.0, 1000, 200, cacheRead: 3000, cacheWrite: 100, timeMs: 10000, prompts: 2, messages: 6, commits: 1, model: "m-a", skill: "review"),
            NewChat(Tue10.AddMinutes(30), 3.0, 2000, 600, timeMs: 30000, prompts: 4, messages: 10, model: "m-a", agentId: "helper"),
            NewChat(new DateTime(2021, 3, 4, 22, 0, 0, DateTimeKind.Utc), 2.0, 500, 100, timeMs: 20000, prompts: 1, messages: 4, commits: 2, skill: "plan")));
        return await server.CreateAuthorizedClientAsync();
    }

    /// <summary>
    /// The range runs Monday to Friday, five days. The fixed chats fall on its second and fourth
    /// days.
    /// </summary>
    private const string Range = "startDate=2021-03-01&endDate=2021-03-05";

    [Fact]
    public async Task Overview_totals_percentiles_and_breakdowns_match_the_chats()
    {
        using var client = await ArrangeAsync();
        var o = await client.GetJsonAsync("overview?" + Range);

        // The totals are sums over the three chats. Prompts are 2+4+1 = 7, messages are 6+10+4 =
        // 20, commits are 1+0+2 = 3, and cost is 1+3+2 = 6.
        Assert.Equal(3, o.GetProperty("totalChats").GetInt64());
        Assert.Equal(6.0, o.GetProperty("totalCost").GetDouble(), 6);
        Assert.Equal(7, o.GetProperty("totalPrompts").GetInt64());
        Assert.Equal(20, o.GetProperty("totalMessages").GetInt64());
        Assert.Equal(3, o.GetProperty("totalCommits").GetInt64());
        Assert.Equal(3, o.GetProperty("daysCount").GetInt32());
        // The sorted costs are 1, 2 and 3, so the median is 2. The p90 is interpolated at position
        // 0.9×2 = 1.8, which gives 2 + 0.8×(3−2) = 2.8. The message counts sort to 4, 6 and 10, so
        // their median is 6.
        Assert.Equal(2.0, o.GetProperty("medianCostPerChat").GetDouble(), 6);
        Assert.Equal(2.8, o.GetProperty("p90CostPerChat").GetDouble(), 6);
        Assert.Equal(6.0, o.GetProperty("medianMessagesPerChat").GetDouble(), 6);
        var models = o.GetProperty("modelBreakdown").EnumerateArray().ToDictionary(b => b.GetProperty("name").GetString()!, b => b.GetProperty("chats").GetInt64());
        // The Thursday chat has no model and is counted under "default". Likewise, the chat
        // without a skill appears as "none".
        Assert.Equal(new Dictionary<string, long> { ["m-a"] = 2, ["default"] = 1 }, models);
        var skills = o.GetProperty("skillBreakdown").EnumerateArray().Select(b => b.GetProperty("name").GetString()).Order();
        Assert.Equal(new[] { "none", "plan", "review" }, skills);
        Assert.Equal(3, o.GetProperty("projectBreakdown")[0].GetProperty("chats").GetInt64());
    }

    [Fact]
    public async Task Activity_buckets_follow_the_range_length()
    {
        using var client = await ArrangeAsync();
        // A one-day range is split into hours. Only hour 10 holds chats, and Single shows that
        // empty hours are left out. Its cost is 1 + 3 = 4.
        var oneDay = await client.GetJsonAsync("activity?startDate=2021-03-02&endDate=2021-03-02");
        var hour = Assert.Single(oneDay.EnumerateArray());
        Assert.Equal(new DateTime(2021, 3, 2, 10, 0, 0, DateTimeKind.Utc), hour.GetProperty("date").GetDateTime().ToUniversalTime());
        Assert.Equal(4.0, hour.GetProperty("cost").GetDouble(), 6);

        // A five-day range gives day buckets, only for the Tuesday and Thursday. The Tuesday has
        // 2+4 = 6 prompts and the Thursday has 1.
        var days = (await client.GetJsonAsync("activity?" + Range)).EnumerateArray().ToList();
        Assert.Equal(new[] { 2, 4 }, days.Select(d => d.GetProperty("date").GetDateTime().Day));
        Assert.Equal(new[] { 6L, 1L }, days.Select(d => d.GetProperty("prompts").GetInt64()));

        // A month-long range gives one week bucket, which starts on the Monday. A six-month range
        // gives one month bucket, for March.
        var weeks = (await client.GetJsonAsync("activity?startDate=2021-03-01&endDate=2021-03-31")).EnumerateArray().ToList();
        Assert.Equal(new DateTime(2021, 3, 1), Assert.Single(weeks).GetProperty("date").GetDateTime().Date);
        var months = (await client.GetJsonAsync("activity?startDate=2021-01-01&endDate=2021-06-30")).EnumerateArray().ToList();
        Assert.Equal(3, Assert.Single(months).GetProperty("date").GetDateTime().Month);
    }

    [Theory]
    [InlineData("hourly", "startDate=2021-03-02&endDate=2021-03-02", 24)]
    [InlineData("daily", Range, 5)]
    [InlineData("weekly", "startDate=2021-03-01&endDate=2021-03-14", 2)]
    [InlineData("monthly", "startDate=2021-02-10&endDate=2021-04-05", 3)]
    [InlineData("yearly", Range, 5)]
    public async Task Series_by_granularity_are_zero_filled_and_hold_the_tokens(string granularity, string range, int buckets)
    {
        using var client = await ArrangeAsync();
        // Unlike activity, these series keep their empty buckets. Hourly gives 24 buckets for one
        // day. Weekly gives 2 buckets for 14 days from a Monday. Monthly covers February through
        // April, so 3. Yearly over five days is expected to give five buckets, as daily does.
        var series = (await client.GetJsonAsync($"total-tokens-by-granularity?granularity={granularity}&{range}")).EnumerateArray().ToList();
        Assert.Equal(buckets, series.Count);
        // The hourly range covers only the Tuesday, so its input is 1000 + 2000 = 3000. Every
        // other range also includes the Thursday's 500, which gives 3500.
        Assert.Equal(granularity == "hourly" ? 3000 : 3500, series.Sum(b => b.GetProperty("inputTokens").GetInt64()));
        // Daily and yearly have two non-zero buckets, the Tuesday and the Thursday. The other
        // granularities put all the chats into a single bucket.
        Assert.Equal(buckets - (granularity == "daily" || granularity == "yearly" ? 2 : 1), series.Count(b => b.GetProperty("inputTokens").GetInt64() == 0));
        if (granularity == "hourly")
        {
            // Hour 10 sums both Tuesday chats. Cache is read 3000 plus write 100 = 3100, and
            // output is 200 + 600 = 800.
            Assert.Equal(3100, series[10].GetProperty("cacheTokens").GetInt64());
            Assert.Equal(800, series[10].GetProperty("outputTokens").GetInt64());
        }
    }

    [Fact]
    public async Task Patterns_heatmap_agents_and_tables_read_the_same_chats()
    {
        using var client = await ArrangeAsync();
        var hours = (await client.GetJsonAsync("tokens-by-hour-of-day?" + Range)).EnumerateArray().ToList();
        Assert.Equal(24, hours.Count);
        Assert.Equal(2, hours[10].GetProperty("dataPoints").GetInt64());
        Assert.Equal(1, hours[22].GetProperty("dataPoints").GetInt64());
        // Total tokens here are input, output and cache together. The first chat gives
        // 1000+200+3000+100 = 4300 and the second gives 2000+600 = 2600, which makes 6900.
        Assert.Equal(6900, hours[10].GetProperty("totalTokens").GetInt64());
        Assert.Equal(0, hours[3].GetProperty("dataPoints").GetInt64());

        var weekdays = (await client.GetJsonAsync("message-rate-by-day-of-week?" + Range)).EnumerateArray().ToList();
        Assert.Equal(7, weekdays.Count);
        // The dayOfWeek numbers are read as .NET DayOfWeek values, where 0 is Sunday. The Tuesday
        // has 6 + 10 = 16 messages.
        var byDay = weekdays.ToDictionary(d => (DayOfWeek)d.GetProperty("dayOfWeek").GetInt32(), d => d.GetProperty("totalMessages").GetInt64());
        Assert.Equal((16, 4, 0), (byDay[DayOfWeek.Tuesday], byDay[DayOfWeek.Thursday], byDay[DayOfWeek.Sunday]));

        // This route takes start/end instead of startDate/endDate. It is expected to return four
        // daily entries: index 1 holds the Tuesday's 3000 input tokens and index 2 the empty
        // Wednesday.
        var heatmap = (await client.GetJsonAsync("heatmap?start=2021-03-01&end=2021-03-05")).EnumerateArray().ToList();
        Assert.Equal(4, heatmap.Count);
        Assert.Equal(3000, heatmap[1].GetProperty("inputTokens").GetInt64());
        Assert.Equal(0, heatmap[2].GetProperty("inputTokens").GetInt64());

        var agents = (await client.GetJsonAsync("top-agents?start=2021-03-01&end=2021-03-05")).EnumerateArray().ToList();
        // The two chats without an agentId are reported under the empty name and come before
        // "helper".
        Assert.Equal(new[] { "", "helper" }, agents.Select(a => a.GetProperty("agent").GetString()));

        var recent = await client.GetJsonAsync("recent-chats?" + Range + "&sortBy=totalCost&sortOrder=asc");
        var costs = recent.GetProperty("chats").EnumerateArray().Select(c => c.GetProperty("totalCost").GetDouble()).ToList();
        Assert.Equal(new[] { 1.0, 2.0, 3.0 }, costs);
        Assert.Equal(3, recent.GetProperty("pagination").GetProperty("totalCount").GetInt32());

        var models = await client.GetJsonAsync("model-by-granularity?granularity=daily&" + Range);
        Assert.Equal(new[] { "default", "m-a" }, models.GetProperty("models").EnumerateArray().Select(m => m.GetString()).Order());
        // Index 1 of the daily data is the Tuesday, where model m-a costs 1 + 3 = 4.
        Assert.Equal(4.0, models.GetProperty("data")[1].GetProperty("m-a").GetProperty("cost").GetDouble(), 6);
        var commits = (await client.GetJsonAsync("commits-by-granularity?granularity=daily&" + Range)).EnumerateArray();
        // The five days of the range each give an entry, including days without commits.
        Assert.Equal(new[] { 0L, 1L, 0L, 2L, 0L }, commits.Select(c => c.GetProperty("commits").GetInt64()));
    }

    [Fact]
    public async Task Recent_chats_answer_the_page_asked_for()
    {
        using var client = await ArrangeAsync();
        // Ascending costs are 1, 2 and 3, so page 2 of size 1 holds only the 2.0 chat. Three chats
        // at one per page make 3 pages.
        var page = await client.GetJsonAsync("recent-chats?" + Range + "&sortBy=totalCost&sortOrder=asc&page=2&pageSize=1");
        Assert.Equal(new[] { 2.0 }, page.GetProperty("chats").EnumerateArray().Select(c => c.GetProperty("totalCost").GetDouble()));
        Assert.Equal(3, page.GetProperty("pagination").GetProperty("totalPages").GetInt32());
    }

    [Fact]
    public async Task Overview_counts_the_tool_calls_of_saved_messages()
    {
        // A day no other test uses, so the tool count holds only this chat's messages.
        var day = new DateTime(2018, 7, 10, 12, 0, 0, DateTimeKind.Utc);
        var chat = NewChat(day, 0.1, 10, 1);
        await AddAsync(server, chat);
        var chats = server.Factory.Services.GetRequiredService<ChatService>();
        // The messages are added through ChatService directly. The repeated "bash" shows that each
        // tool call counts, not each distinct tool, so the total is 3.
        foreach (var tool in new[] { "bash", "read", "bash" })
            chats.AddMessageToChat(new ChatMessage { Role = "assistant", MessageType = "toolUse", CreatedAt = day, Content = new ToolUseContent { Name = tool } }, chat.Id);

        using var client = await server.CreateAuthorizedClientAsync();
        Assert.Equal(3, (await client.GetJsonAsync("overview?startDate=2018-07-10&endDate=2018-07-10")).GetProperty("totalTools").GetInt64());
    }

    [Fact]
    public async Task Hourly_prompts_count_the_messages_of_an_hour_without_a_chat_update()
    {
        var updated = new DateTime(2017, 5, 10, 9, 10, 0, DateTimeKind.Utc);
        var chat = NewChat(updated, 0.1, 10, 1, prompts: 1);
        await AddAsync(server, chat);
        // The message is sent at 14:10, five hours after the chat was updated. Hour 14 should
        // therefore show the message with no chat.
        await AddAsync(server, new ChatMessage { ChatId = chat.Id, Role = "user", MessageType = "text", CreatedAt = updated.AddHours(5) });

        using var client = await server.CreateAuthorizedClientAsync();
        var hours = (await client.GetJsonAsync("hourly-prompts?startDate=2017-05-10&endDate=2017-05-10")).EnumerateArray().ToList();
        Assert.Equal((0L, 1L), (hours[14].GetProperty("chats").GetInt64(), hours[14].GetProperty("messages").GetInt64()));
    }

    [Fact]
    public async Task Costs_of_a_window_without_chats_are_zeros()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // A window that starts tomorrow holds no chat.
        var costs = await client.GetJsonAsync("costs?days=-1");
        Assert.Equal((0, 0.0), (costs.GetProperty("chatCount").GetInt32(), costs.GetProperty("totalCost").GetDouble()));
    }

    [Fact]
    public async Task Recent_window_views_count_a_chat_updated_now()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // Other tests share the server and may already have chats in today's window, so each
        // figure is compared with its value before the insert.
        var before = await client.GetJsonAsync("costs?days=1");
        var beforeDaily = (await client.GetJsonAsync("daily-stats?days=3")).EnumerateArray().Last();
        // The list may be empty before the insert. LastOrDefault then gives a default JsonElement
        // whose ValueKind is Undefined, and Figure reads that as 0.
        var beforeStats = (await client.GetJsonAsync("stats/daily?days=0")).EnumerateArray().LastOrDefault();
        var chat = NewChat(DateTime.UtcNow, 2.0, 100, 10, prompts: 3, messages: 5);
        await AddAsync(server, chat);
        // This single toolUse message is the expected +1 in toolsUsed.
        await AddAsync(server, new ChatMessage { ChatId = chat.Id, Role = "assistant", MessageType = "toolUse", ToolCalls = "bash", Content = new ToolUseContent { Name = "bash" } });

        var after = await client.GetJsonAsync("costs?days=1");
        Assert.Equal(before.GetProperty("chatCount").GetInt32() + 1, after.GetProperty("chatCount").GetInt32());
        Assert.Equal(before.GetProperty("totalCost").GetDouble() + 2.0, after.GetProperty("totalCost").GetDouble(), 6);
        var daily = (await client.GetJsonAsync("daily-stats?days=3")).EnumerateArray().ToList();
        Assert.Equal(3, daily.Count);
        Assert.Equal(beforeDaily.GetProperty("prompts").GetInt64() + 3, daily[2].GetProperty("prompts").GetInt64());
        static long Figure(JsonElement day, string name) => day.ValueKind == JsonValueKind.Undefined ? 0 : day.GetProperty(name).GetInt64();
        var stats = (await client.GetJsonAsync("stats/daily?days=0")).EnumerateArray().Last();
        Assert.Equal((Figure(beforeStats, "messagesSent") + 5, Figure(beforeStats, "toolsUsed") + 1), (Figure(stats, "messagesSent"), Figure(stats, "toolsUsed")));
        var breakdown = await client.GetJsonAsync("cost-breakdown?days=1");
        // Whatever items the breakdown has, their percentages should add up to 100.
        Assert.Equal(100.0, breakdown.GetProperty("items").EnumerateArray().Sum(i => i.GetProperty("percentage").GetDouble()), 6);
    }

    [Fact]
    public async Task Routes_over_the_last_hours_and_over_a_month_count_the_chats()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The hour is 30 hours back, truncated to the whole hour, so it lies inside every 48-hour
        // window below.
        var at = DateTime.UtcNow.AddHours(-30);
        var hour = new DateTime(at.Year, at.Month, at.Day, at.Hour, 0, 0, DateTimeKind.Utc);
        async Task<long[]> FiguresAsync()
        {
            // The filters match by hour of day or by weekday. A 48-hour window can hold other
            // chats that match the same filter, so only the difference before and after the insert
            // is checked.
            static long Sum(JsonElement list, Func<JsonElement, bool> match, string field) => list.EnumerateArray().Where(match).Sum(b => b.GetProperty(field).GetInt64());
            return new[]
            {
                Sum((await client.GetJsonAsync("hourly-tokens-by-hour?hours=48")).GetProperty("hourlyData"), b => b.GetProperty("hour").GetInt32() == hour.Hour, "totalTokens"),
                Sum((await client.GetJsonAsync("messages-by-hour?hours=48")).GetProperty("hourlyData"), b => b.GetProperty("hour").GetInt32() == hour.Hour, "totalMessages"),
                Sum((await client.GetJsonAsync("messages-by-day-of-week?hours=48")).GetProperty("weeklyData"), b => b.GetProperty("dayOfWeek").GetInt32() == (int)hour.DayOfWeek, "totalMessages"),
                Sum((await client.GetJsonAsync("total-tokens?hours=48&granularity=hourly")).GetProperty("timeSeries"), b => b.GetProperty("date").GetDateTime().ToUniversalTime() == hour, "totalInputTokens"),
                Sum((await client.GetJsonAsync("hourly-commits?hours=48")).GetProperty("hourlyData"), b => b.GetProperty("hour").GetDateTime().ToUniversalTime() == hour, "commits"),
            };
        }
        var before = await FiguresAsync();

        // Both chats are updated in the chosen hour but created on one fixed June day. This lets
        // the month route be checked separately from the hour routes.
        var a = NewChat(hour.AddMinutes(10), 1.0, 1000, 200, cacheRead: 300, cacheWrite: 50, messages: 6, commits: 1, sessionId: "june-a");
        var b = NewChat(hour.AddMinutes(10), 2.0, 500, 100, messages: 4, commits: 2, sessionId: "june-b");
        a.CreatedAt = b.CreatedAt = new DateTime(2022, 6, 15, 9, 0, 0, DateTimeKind.Utc);
        await AddAsync(server, a, b);
        var tool = new ChatMessage { ChatId = a.Id, Role = "assistant", MessageType = "toolUse", ToolCalls = "bash" };
        tool.Content = new ToolUseContent { Name = "bash" };
        await AddAsync(server, tool);

        // The expected increases are as follows. Tokens are 1000+200+300+50 + 500+100 = 2150.
        // Messages are 6 + 4 = 10, both by hour and by weekday. Input tokens are 1000 + 500 =
        // 1500. Commits are 1 + 2 = 3.
        Assert.Equal(new long[] { 2150, 10, 10, 1500, 3 }, (await FiguresAsync()).Zip(before, (x, y) => x - y));
        var day = Assert.Single((await client.GetJsonAsync("daily?year=2022&month=6")).GetProperty("dailyBreakdown").EnumerateArray());
        // The two chats have distinct session ids, which gives 2 active sessions. There is one
        // tool message, and the cost is 1 + 2 = 3.
        Assert.Equal(("2022-06-15", 2L, 10L, 1L, 2L, 3.0), (day.GetProperty("date").GetString(), day.GetProperty("chatsCreated").GetInt64(),
            day.GetProperty("messagesSent").GetInt64(), day.GetProperty("toolsUsed").GetInt64(), day.GetProperty("activeSessions").GetInt64(), day.GetProperty("cost").GetDouble()));
    }

    [Theory]
    [InlineData("overview")]
    [InlineData("overview?startDate=2021-03-01")]
    [InlineData("overview?startDate=2021-13-01&endDate=2021-03-05")]
    [InlineData("overview?startDate=2021-03-05&endDate=2021-03-01")]
    [InlineData("tokens-by-hour-of-day?startDate=x&endDate=2021-03-05")]
    [InlineData("total-tokens-by-granularity?granularity=daily&startDate=2021-03-05&endDate=2021-03-01")]
    public async Task A_missing_malformed_or_reversed_range_is_a_bad_request(string url)
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The raw response is read here, so the status code and the JSON "error" text can both be
        // checked.
        var response = await client.GetAsync("/api/analytics/" + url);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.False(string.IsNullOrEmpty(JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task The_end_date_is_inclusive_and_an_empty_range_gives_zero_filled_figures()
    {
        using var client = await ArrangeAsync();
        // A range whose start and end are the same Thursday still finds that day's chat, which
        // shows the end date is included.
        var lastDay = await client.GetJsonAsync("overview?startDate=2021-03-04&endDate=2021-03-04");
        Assert.Equal(1, lastDay.GetProperty("totalChats").GetInt64());

        const string empty = "startDate=2019-01-01&endDate=2019-01-03";
        // These dates hold no chat. The median must come back as 0 rather than failing on an empty
        // list.
        var overview = await client.GetJsonAsync("overview?" + empty);
        Assert.Equal(0, overview.GetProperty("totalChats").GetInt64());
        Assert.Equal(0, overview.GetProperty("medianCostPerChat").GetDouble());
        // Activity leaves out empty buckets, so this gives an empty array. The hour-of-day and
        // weekday views keep all 24 and 7 entries.
        Assert.Empty((await client.GetJsonAsync("activity?" + empty)).EnumerateArray());
        var hours = (await client.GetJsonAsync("messages-by-hour-of-day?" + empty)).EnumerateArray().ToList();
        Assert.Equal(24, hours.Count);
        Assert.All(hours, h => Assert.Equal(0, h.GetProperty("totalMessages").GetInt64()));
        // The hourly cost view has one entry per hour of the three days: 3 × 24 = 72.
        Assert.Equal(72, (await client.GetJsonAsync("hourly-cost?" + empty)).GetArrayLength());
        Assert.Equal(7, (await client.GetJsonAsync("tokens-by-day-of-week?" + empty)).GetArrayLength());
    }
}
