/*
 * Drives the server's scheduled tasks, script runner, build and config checks, docker deploys,
 * autofix and SSL endpoints over HTTP and the SignalR hub of the shared ServerFixture. Tests set
 * things up by writing scripts into the project folder and config files into its .cyririo folder,
 * then poll endpoints with WaitFor until the server has taken them in. Deploy tests put
 * stubs/DeployHost/bin first on PATH and point DEPLOY_STUB_LOG at a file, so the ssh and docker
 * calls are logged there and checked line by line. All tests share one server and one process
 * environment, so PATH, selectedModel, build.yml and deploy.yml carry over from test to test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Agent.Data;
using Agent.Services;
using Agent.Services.AgentBackends;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Agent.Tests.Tasks;

/// <summary>
/// Scheduled tasks, builds, config validation, docker deploy, autofix and ACME certificates through
/// the running server. Deploys use the recording ssh/docker stand-ins of stubs/DeployHost, ACME the
/// loopback CA of stubs/AcmeServer.
/// </summary>
[Collection("server")]
public class TasksJobsTests(ServerFixture server)
{
    /// <summary>
    /// Resolved once per test process, by walking up from the test output folder until a
    /// stubs/DeployHost directory turns up.
    /// </summary>
    internal static readonly string Stubs = FindStubs(AppContext.BaseDirectory);

    /// <summary>
    /// The trailing '/' is trimmed because AppContext.BaseDirectory ends with one, and
    /// Path.GetDirectoryName("/a/b/") gives "/a/b" back rather than the parent "/a".
    /// </summary>
    private static string FindStubs(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs", "DeployHost")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    /// <summary>
    /// build.yml, build.parser, deploy.yml and the ssl certificate folders all live under this
    /// folder of the shared project.
    /// </summary>
    private string ConfigPath(string name) => Path.Combine(server.ProjectPath, ".cyririo", name);

    /// <summary>
    /// Calls the probe every 250 ms until it returns non-null, and throws TimeoutException once the
    /// deadline passes. Because T must be a class, callers box JsonElement results as object and
    /// cast them back. Unlike ServerFixture.WaitUntilAsync, it throws instead of returning false,
    /// and it does not probe one last time after the deadline.
    /// </summary>
    internal static async Task<T> WaitFor<T>(Func<Task<T?>> probe, int seconds = 20) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (await probe() is { } value)
                return value;
            await Task.Delay(250);
        }

        throw new TimeoutException("condition not met in time");
    }

    /// <summary>
    /// Gives the run records the server keeps for one task id, newest order as the endpoint returns
    /// them.
    /// </summary>
    private async Task<JsonElement[]> TaskLogs(HttpClient client, string taskId) =>
        (await client.GetFromJsonAsync<JsonElement>($"/api/tasks/logs?taskId={taskId}")).GetProperty("records").EnumerateArray().ToArray();

    [Fact]
    public async Task A_task_run_now_and_a_task_scheduled_a_minute_ahead_log_the_script_output()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        Directory.CreateDirectory(Path.Combine(server.ProjectPath, "scripts"));
        File.WriteAllText(Path.Combine(server.ProjectPath, "scripts", "report.py"), "import sys\nprint('report line')\nprint('to stderr', file=sys.stderr)\n");
        // The schedule targets the minute after now. Both the day and the time come from next, so
        // a run started at 23:59:30 on Sunday schedules Monday 00:00 rather than Sunday.
        var next = DateTime.UtcNow.AddMinutes(1);
        // The days index counts from Monday: ((int)DayOfWeek + 6) % 7 maps Sunday (0) to 6, Monday
        // (1) to 0 and Wednesday (3) to 2.
        var task = new
        {
            title = "Report",
            script = new { type = "python", path = "scripts/report.py", timeoutMinutes = 1 },
            chat = "never",
            schedule = new[] { new { days = new[] { ((int)next.DayOfWeek + 6) % 7 }, times = new[] { next.ToString("HH:mm") } } },
            timezone = "UTC"
        };
        var saved = await client.PutAsJsonAsync("/api/tasks/report", task);
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        // The same body under the id "Bad_Id" is refused with 400, while "report" is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("/api/tasks/Bad_Id", task)).StatusCode);

        var listed = (await client.GetFromJsonAsync<JsonElement>("/api/tasks")).GetProperty("tasks").EnumerateArray().Single(t => t.GetProperty("id").GetString() == "report");
        // The expected next run is next with its seconds dropped. For example, now 10:41:37 gives
        // next 10:42:37, so nextRunUtc should be 10:42:00 UTC.
        Assert.Equal(new DateTime(next.Year, next.Month, next.Day, next.Hour, next.Minute, 0, DateTimeKind.Utc), listed.GetProperty("nextRunUtc").GetDateTime().ToUniversalTime());

        var run = await client.PostAsync("/api/tasks/report/run", null);
        Assert.True((await run.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("started").GetBoolean());
        // FirstOrDefault yields a default JsonElement, whose ValueKind is Undefined, when no
        // Manual record exists yet. The Object pattern turns that case into null so WaitFor keeps
        // polling.
        var manual = await WaitFor(async () => (await TaskLogs(client, "report")).FirstOrDefault(r => r.GetProperty("trigger").GetString() == "Manual") is { ValueKind: JsonValueKind.Object } r ? (object)r : null);
        var record = (JsonElement)manual;
        Assert.Equal(0, record.GetProperty("exitCode").GetInt32());
        // A single output log holds both streams, so the stdout line and the stderr line are
        // looked for in the same text.
        var output = await client.GetStringAsync($"/api/tasks/logs/{record.GetProperty("id").GetString()}/output");
        Assert.Contains("report line", output);
        Assert.Contains("to stderr", output);

        // Allowed up to 90 seconds, because the scheduled minute can be almost a full minute away.
        var scheduled = await WaitFor(async () => (await TaskLogs(client, "report")).Any(r => r.GetProperty("trigger").GetString() == "Scheduled") ? "yes" : null, 90);
        Assert.Equal("yes", scheduled);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/tasks/report")).StatusCode);
    }

    [Fact]
    public async Task A_script_test_returns_exit_code_and_separate_streams()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        File.WriteAllText(Path.Combine(server.ProjectPath, "fail.sh"), "echo out; echo err >&2; exit 3\n");
        // The type is given as " Shell " with spaces and a capital letter, and still runs as a
        // shell script, which the exit code 3 proves.
        var result = await (await client.PostAsJsonAsync("/api/tasks/script/test", new { taskId = "t", type = " Shell ", path = "fail.sh", timeoutMinutes = 1 }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(3, result.GetProperty("exitCode").GetInt32());
        Assert.Equal("out\n", result.GetProperty("stdout").GetString());
        Assert.Equal("err\n", result.GetProperty("stderr").GetString());

        // A script path that does not exist still gets an answer in the body, with started false,
        // rather than the 400 that the zero timeout below gets.
        var missing = await (await client.PostAsJsonAsync("/api/tasks/script/test", new { taskId = "t", type = "shell", path = "nope.sh", timeoutMinutes = 1 }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(missing.GetProperty("started").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/tasks/script/test", new { taskId = "t", type = "shell", path = "fail.sh", timeoutMinutes = 0 })).StatusCode);
    }

    [Fact]
    public async Task A_build_with_an_error_line_from_build_parser_shows_as_failed_over_the_hub()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The parser has an ERROR section and a WARNING section. The asserted counts of one each
        // show that the echoed CS1002 line counts as an error and the CS0168 line as a warning.
        File.WriteAllText(ConfigPath("build.parser"), "[ERROR]\n{{error [A-Z]+\\d+:}}\n[/ERROR]\n[WARNING]\nwarning [A-Z]+\\d+:\n[/WARNING]\n");
        File.WriteAllText(ConfigPath("build.yml"), "build:\n  compile:\n    command: 'echo \"a.cs(1,1): error CS1002: ; expected\"; echo \"b.cs(2,2): warning CS0168: unused\"'\n    soundVolume: 0.5\n");
        // Polls until the compile target shows up in the build status, which means the newly
        // written build.yml has been read.
        await WaitFor(async () => (await client.GetAsync("/api/build/status/compile")).IsSuccessStatusCode ? "ok" : null);

        await using var hub = await server.ConnectHubAsync();
        // The handler is registered before the trigger so the finishing event can't be missed. It
        // ignores buildStarted and keeps the first event that comes after it.
        var finished = new TaskCompletionSource<JsonElement>();
        hub.On<JsonElement>("buildStatusUpdate", update =>
        {
            if (update.GetProperty("eventType").GetString() != "buildStarted")
                finished.TrySetResult(update);
        });

        (await client.PostAsync("/api/build/trigger/compile", null)).EnsureSuccessStatusCode();
        var message = await finished.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("buildFailed", message.GetProperty("eventType").GetString());
        var build = message.GetProperty("build");
        Assert.Equal("Failed", build.GetProperty("status").GetString());
        Assert.Equal(1, build.GetProperty("errorCount").GetInt32());
        Assert.Equal("a.cs(1,1): error CS1002: ; expected", build.GetProperty("errors").GetString());
        Assert.Equal(1, build.GetProperty("warningCount").GetInt32());
        Assert.Equal(0.5, build.GetProperty("soundVolume").GetDouble());
    }

    [Fact]
    public async Task A_validation_build_reports_unknown_keys_of_deploy_yml_but_not_the_keys_its_loader_reads()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // Every key here except colour is one the deploy loader reads. The status is read straight
        // after the trigger with no polling, so the validation result must already be there when
        // the trigger call returns.
        File.WriteAllText(ConfigPath("deploy.yml"), "deploy:\n  site:\n    method: docker\n    host: 127.0.0.1\n    excludePaths: [bin]\n    startSound: a.mp3\n    soundVolume: 0.3\n    colour: red\n");
        (await client.PostAsync("/api/build/trigger/deploy.yml", null)).EnsureSuccessStatusCode();
        var build = (await client.GetFromJsonAsync<JsonElement>("/api/build/status")).GetProperty("builds").EnumerateArray()
            .Single(b => b.GetProperty("name").GetString() == "deploy.yml");
        // Exactly one warning shows that excludePaths, startSound and soundVolume are accepted as
        // known keys.
        Assert.Equal("Warning", build.GetProperty("status").GetString());
        Assert.Equal(1, build.GetProperty("warningCount").GetInt32());
        Assert.Contains("Unknown key 'colour'", build.GetProperty("warnings").GetString());
    }

    [Fact]
    public async Task A_deployment_without_a_method_is_listed_as_debug_beside_the_others()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The notes entry has no method key, and the assertions expect it listed with type debug.
        File.WriteAllText(ConfigPath("deploy.yml"), "deploy:\n  site:\n    method: docker\n    host: 127.0.0.1\n  notes:\n    command: echo hi\n");
        var deploys = (await client.GetFromJsonAsync<JsonElement>("/api/deploy/status")).GetProperty("deploys").EnumerateArray()
            .ToDictionary(d => d.GetProperty("name").GetString()!, d => d.GetProperty("type").GetString());
        Assert.Equal("docker", deploys["site"]);
        Assert.Equal("debug", deploys["notes"]);
        // Deleted so later tests in the shared server don't see these deployments.
        File.Delete(ConfigPath("deploy.yml"));
    }

    [Fact]
    public async Task A_prompt_build_shows_the_errors_and_output_of_its_chat_answer()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // Points AGENT_CLAUDE_PATH at the claude stub, so the claude-code model below runs the
        // fake CLI.
        Backends.StandIns.UseFakeClis();
        await server.Factory.Services.GetRequiredService<SettingsService>().SetSettingAsync("selectedModel", Backends.StandIns.NewModel(server, "AGENT_BACKEND=claude-code"));
        File.WriteAllText(ConfigPath("build.parser"), "[ERROR]\n{{error [A-Z]+\\d+:}}\n[/ERROR]\n");
        // build.yml is rewritten on each try until the check target shows up, the same approach as
        // the autofix test below.
        await WaitFor(async () =>
        {
            if ((await client.GetAsync("/api/build/status/check")).IsSuccessStatusCode) return "ok";
            File.WriteAllText(ConfigPath("build.yml"), "build:\n  check:\n    prompt: 'r.c(3): error R1: missing check'\n    timeout: 60\n");
            return null;
        });

        (await client.PostAsync("/api/build/trigger/check", null)).EnsureSuccessStatusCode();
        // Polls up to 60 seconds until the chat answer has been parsed into at least one error.
        // The `is var b` pattern always matches and only gives the response a name.
        var build = (JsonElement)await WaitFor(async () => await client.GetFromJsonAsync<JsonElement>("/api/build/status/check") is var b && b.GetProperty("errorCount").GetInt32() > 0 ? (object)b : null, 60);
        // The errors must end with the prompt's own text, so the test relies on the claude stub's
        // answer containing the prompt.
        Assert.EndsWith("r.c(3): error R1: missing check", build.GetProperty("errors").GetString());
        Assert.Contains("r.c(3): error R1: missing check", (await client.GetFromJsonAsync<JsonElement>("/api/build/output/check")).GetProperty("content").GetString());
    }

    [Fact]
    public async Task A_docker_deploy_runs_the_container_with_the_configured_ports_and_env_and_stops_it()
    {
        var log = Path.Combine(server.ProjectPath, "deploy-calls.log");
        Environment.SetEnvironmentVariable("DEPLOY_STUB_LOG", log);
        // The bin folder is added to PATH only once across tests. The ':' separator assumes a Unix
        // PATH.
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").StartsWith(Path.Combine(Stubs, "DeployHost", "bin")))
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "DeployHost", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        File.WriteAllText(ConfigPath("deploy.yml"),
            "deploy:\n  web:\n    method: docker\n    host: 127.0.0.1\n    username: ops\n    imageName: shop/web:2\n    containerName: shop-web\n" +
            "    portMappings:\n      \"80\": \"8080\"\n    environmentVariables:\n      MODE: prod\n    networks: [backend]\n");
        using var client = await server.CreateAuthorizedClientAsync();
        // Waits until the web deployment from the new deploy.yml is known to the server.
        await WaitFor(async () => (await client.GetAsync("/api/deploy/output/web")).IsSuccessStatusCode ? "ok" : null);

        (await client.PostAsync("/api/deploy/start/web", null)).EnsureSuccessStatusCode();
        var run = await WaitFor(async () => File.Exists(log) ? File.ReadLines(log).FirstOrDefault(l => l.StartsWith("docker [\"run\"")) : null);
        // portMappings "80": "8080" becomes -p 8080:80, so the key is the container port and the
        // value the host port. The env and network flags follow in the order the config lists
        // them.
        Assert.Equal("docker [\"run\", \"-d\", \"--name\", \"shop-web\", \"-p\", \"8080:80\", \"-e\", \"MODE=prod\", \"--network\", \"backend\", \"shop/web:2\"]", run);
        Assert.Contains("ssh port=22 key= target=ops@127.0.0.1 command=docker stop shop-web", File.ReadAllText(log));
        // The status is taken only once the log holds a docker system df call, and only then is
        // isRunning checked.
        var status = await WaitFor(async () => await client.GetFromJsonAsync<JsonElement>("/api/deploy/status/web") is var s && File.ReadAllText(log).Contains("[\"system\", \"df\"]") ? (object)s : null);
        Assert.True(((JsonElement)status).GetProperty("isRunning").GetBoolean());

        // The log is emptied so the stop check below sees only the calls made by the stop.
        File.WriteAllText(log, "");
        (await client.PostAsync("/api/deploy/stop/web", null)).EnsureSuccessStatusCode();
        // Stopping must remove the container as well, with stop first and rm second.
        Assert.Equal(new[] { "docker [\"stop\", \"shop-web\"]", "docker [\"rm\", \"shop-web\"]" }, File.ReadLines(log).Where(l => l.StartsWith("docker")).ToArray());
        // Starting a deployment name that isn't configured answers with 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("/api/deploy/start/none", null)).StatusCode);
    }

    [Fact]
    public async Task A_docker_deploy_stopped_while_it_is_starting_leaves_no_container_running()
    {
        // This test uses its own log folder, so leftovers from the other docker test can't decide
        // its assertions.
        var log = Path.Combine(server.ProjectPath, "deploy-stopped", "calls.log");
        Environment.SetEnvironmentVariable("DEPLOY_STUB_LOG", log);
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").StartsWith(Path.Combine(Stubs, "DeployHost", "bin")))
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "DeployHost", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var client = await server.CreateAuthorizedClientAsync();
        await WaitFor(async () =>
        {
            if ((await client.GetAsync("/api/deploy/output/api")).IsSuccessStatusCode) return "ok";
            File.WriteAllText(ConfigPath("deploy.yml"), "deploy:\n  api:\n    method: docker\n    host: 127.0.0.1\n    username: ops\n    imageName: shop/api:1\n    containerName: shop-api\n");
            return null;
        });

        (await client.PostAsync("/api/deploy/start/api", null)).EnsureSuccessStatusCode();
        (await client.PostAsync("/api/deploy/stop/api", null)).EnsureSuccessStatusCode();
        // A fixed two seconds gives the cancelled start time to finish or unwind before the
        // checks.
        await Task.Delay(2000);
        // The assertion treats a containers/shop-api.json file beside the log as a container left
        // running.
        Assert.False(File.Exists(Path.Combine(server.ProjectPath, "deploy-stopped", "containers", "shop-api.json")));
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/deploy/status/api")).GetProperty("isRunning").GetBoolean());
    }

    [Fact]
    public async Task Autofix_can_be_switched_on_and_off()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // A GUID in the error text makes sure the autofix message matched below can only come from
        // this run.
        var error = $"c.cs(3,3): error CS0103: autofix-{Guid.NewGuid():N}";
        File.WriteAllText(ConfigPath("build.parser"), "[ERROR]\n{{error [A-Z]+\\d+:}}\n[/ERROR]\n");
        // Written again until it is read: right after the server starts its config watcher may not be running yet.
        await WaitFor(async () =>
        {
            if ((await client.GetAsync("/api/build/status/fixme")).IsSuccessStatusCode) return "ok";
            File.WriteAllText(ConfigPath("build.yml"), $"build:\n  fixme:\n    command: 'echo \"{error}\"'\n");
            return null;
        });
        (await client.PostAsync("/api/build/trigger/fixme", null)).EnsureSuccessStatusCode();
        // Autofix needs a failed build to act on, so the test waits for the Failed status first.
        await WaitFor(async () => (await client.GetFromJsonAsync<JsonElement>("/api/build/status/fixme")).GetProperty("status").GetString() == "Failed" ? "ok" : null);
        // Autofix waits while any agent process runs: end those earlier tests left idle (a DeepSeek
        // harness runtime stays up between turns). It posts into the most recently updated chat.
        var agents = server.Factory.Services.GetRequiredService<AgentBackendManager>();
        // Only chats whose process is really running are stopped; active ids without a live
        // process are skipped.
        foreach (var running in agents.GetActiveChatIds().Where(agents.IsProcessActuallyRunning))
            (await client.PostAsync($"/api/chat/{running}/stop", null)).EnsureSuccessStatusCode();
        // A new chat with no prompt, made just before autofix is switched on, so it is the chat
        // autofix posts into.
        var chatId = await Chats.ChatStand.RemoteChatAsync(server, null);

        (await client.PostAsJsonAsync("/api/autofix/toggle", true)).EnsureSuccessStatusCode();
        // Autofix is switched off in finally, so a failed assertion can't leave it on for the rest
        // of the shared server's tests.
        try
        {
            Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/autofix/status")).GetProperty("enabled").GetBoolean());
            var chats = server.Factory.Services.GetRequiredService<ChatService>();
            // The build error is expected wrapped in a build.log code fence, as a user input
            // message.
            Assert.True(await ServerFixture.WaitUntilAsync(() => chats.GetChatWithMessages(chatId)!.Messages
                .Any(m => m.Content is UserInputMessageContent u && u.Text == "```build.log\n" + error + "\n```")));
        }
        finally
        {
            (await client.PostAsJsonAsync("/api/autofix/toggle", false)).EnsureSuccessStatusCode();
        }
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/autofix/status")).GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task An_acme_request_for_localhost_ends_with_a_certificate_file()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The ACME stand-in fetches the http-01 answer over TCP; a loopback relay hands it to the test server.
        using var relay = new HttpListener();
        // The relay is needed because the ACME process reaches the server over real TCP, while the
        // test server runs in memory.
        var relayPort = FreePort();
        relay.Prefixes.Add($"http://localhost:{relayPort}/");
        relay.Start();
        // Forwards each request's raw URL to the in-memory server and copies back its status and
        // body. The loop runs until relay.Stop in finally ends the listener.
        _ = Task.Run(async () =>
        {
            while (relay.IsListening)
            {
                var context = await relay.GetContextAsync();
                using var anonymous = server.Factory.CreateClient();
                var answer = await anonymous.GetAsync(context.Request.RawUrl);
                context.Response.StatusCode = (int)answer.StatusCode;
                await context.Response.OutputStream.WriteAsync(await answer.Content.ReadAsByteArrayAsync());
                context.Response.Close();
            }
        });
        var acmePort = FreePort();
        // The CA process gets its own port, the relay port to use for http-01 checks, and a state
        // folder inside the project.
        using var acme = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(Stubs, "AcmeServer", "acme_server.py")} --port {acmePort} --http-port {relayPort} --state-dir {Path.Combine(server.ProjectPath, "acme-ca")}")
        { RedirectStandardOutput = true })!;
        try
        {
            // The first line on stdout is taken as the sign that the CA is listening.
            await acme.StandardOutput.ReadLineAsync();
            // CERTES_ACME_DIRECTORY points the server's ACME client at the local CA directory.
            Environment.SetEnvironmentVariable("CERTES_ACME_DIRECTORY", $"http://127.0.0.1:{acmePort}/directory");
            var request = await client.PostAsJsonAsync("/api/ssl/request", new { domain = "localhost", email = "ops@example.com" });
            Assert.Equal(HttpStatusCode.OK, request.StatusCode);
            // A request left without its validation does not block the next one.
            request = await client.PostAsJsonAsync("/api/ssl/request", new { domain = "localhost", email = "ops@example.com" });
            Assert.Equal(HttpStatusCode.OK, request.StatusCode);
            var validate = await client.PostAsJsonAsync("/api/ssl/request/validate", new { domain = "localhost" });
            Assert.Equal(HttpStatusCode.OK, validate.StatusCode);

            // The certificate and key land under .cyririo/ssl/<domain>, the same folder the delete
            // below removes.
            Assert.True(File.Exists(ConfigPath("ssl/localhost/fullchain.pem")));
            Assert.True(File.Exists(ConfigPath("ssl/localhost/privkey.pem")));
            var certificates = await client.GetFromJsonAsync<JsonElement>("/api/ssl/certificates");
            Assert.Contains(certificates.EnumerateArray(), c => c.GetProperty("domain").GetString() == "localhost");
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/ssl/certificates/localhost/download")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/ssl/certificates/localhost")).StatusCode);
            Assert.False(Directory.Exists(ConfigPath("ssl/localhost")));
        }
        finally
        {
            // Runs even when an assertion fails, so the CA process and the relay don't outlive the
            // test.
            acme.Kill();
            relay.Stop();
        }
    }

    /// <summary>
    /// Binds port 0 so the OS picks a free port, reads it back, and releases it. Another process
    /// could take the port before the caller binds it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
