/*
 * Checks two separate groups of routes on the shared server. The first test sets AGENT_SENTRY_DSN
 * from the URL of a Python receiver started by StartStandIn and posts browser error and message
 * reports. It then reads the events the receiver stored and checks the fields the server derived
 * from them. The second test compares the debug message count with the database and writes a
 * Python file into the project to check the per-language line counts of the source statistics
 * route.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Agent.Tests.Analytics.AnalyticsStand;

namespace Agent.Tests.Analytics;

/// <summary>Browser error reports (stand-in stubs/Sentry), debug counters and source-code statistics.</summary>
[Collection("server")]
public class ReportsTests(ServerFixture server)
{
    [Fact]
    public async Task Client_errors_and_messages_are_forwarded_to_the_Sentry_server()
    {
        var (sentry, url) = StartStandIn("Sentry/sentry_receiver.py");
        try
        {
            Environment.SetEnvironmentVariable("AGENT_SENTRY_DSN", url.Replace("http://", "http://public-key-placeholder@") + "/3");
            // This client carries no token, and the report routes are expected to answer without
            // one.
            using var client = server.Factory.CreateClient();
            var error = await client.PostAsJsonAsync("/api/sentry/client-error", new
            {
                type = "TypeError", message = "x is undefined", stackTrace = "at render (app.js:10:5)",
                context = new { url = "http://app/", userAgent = "Mozilla/5.0 Firefox/120", userId = "u1" }
            });
            Assert.Equal(HttpStatusCode.OK, error.StatusCode);
            // The unknown level bogus is expected to arrive as info, which the last assert checks.
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/sentry/client-message", new { message = "saved", level = "bogus" })).StatusCode);
            // An empty message is rejected with 400 and sends nothing, so the receiver holds three
            // events: this error, the message and the error without context.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/sentry/client-error", new { message = "" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/sentry/client-error", new { type = "Error", message = "no context" })).StatusCode);

            using var receiver = new HttpClient();
            var events = (await receiver.GetFromJsonAsync<JsonElement>(url + "/api/3/events")).EnumerateArray().ToList();
            Assert.Equal(3, events.Count);
            var exception = events[0].GetProperty("exception")[0];
            Assert.Equal("x is undefined", exception.GetProperty("value").GetString());
            Assert.Equal(10, exception.GetProperty("stacktrace").GetProperty("frames")[0].GetProperty("lineno").GetInt32());
            // The browser name Firefox is derived from the user agent string in the context.
            Assert.Equal("Firefox", events[0].GetProperty("contexts").GetProperty("browser").GetProperty("name").GetString());
            Assert.Equal(("saved", "info"), (events[1].GetProperty("message").GetProperty("formatted").GetString(), events[1].GetProperty("level").GetString()));
        }
        finally
        {
            sentry.Kill();
        }
    }

    [Fact]
    public async Task Debug_counters_and_source_code_stats_read_the_project()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var counts = await client.GetFromJsonAsync<JsonElement>("/api/debug/message-count");
        Assert.Equal(Query(server, db => db.ChatMessagesNoCache.Count()), counts.GetProperty("totalMessages").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/debug/hourly-test")).StatusCode);

        Directory.CreateDirectory(Path.Combine(server.ProjectPath, "tool"));
        // The sample has 5 lines: 1 comment, 1 blank and 3 code lines (def, return and print).
        // refresh=true is passed so the file just written is counted.
        File.WriteAllText(Path.Combine(server.ProjectPath, "tool", "stats_sample.py"), "# sample\ndef f():\n    return 1\n\nprint(f())\n");
        var stats = await client.GetJsonAsync("source-code-stats?refresh=true");
        var python = stats.GetProperty("languages").EnumerateArray().Single(l => l.GetProperty("language").GetString() == "Python");
        // The checks are lower bounds because the project may hold other Python files.
        Assert.True(python.GetProperty("code").GetInt64() >= 3 && python.GetProperty("comment").GetInt64() >= 1);
        Assert.True(stats.GetProperty("total").GetProperty("code").GetInt64() >= python.GetProperty("code").GetInt64());
        Assert.False(string.IsNullOrEmpty(stats.GetProperty("clocVersion").GetString()));
    }
}
