/*
 * Drives the running server end to end: each test sets up a bot through the HTTP routes or
 * bots.yml, waits until the stub Bot API has seen that bot poll, then posts user messages or
 * button presses through TelegramFixture and polls the recorded outgoing Bot API calls for the
 * expected reply. A `since` cursor taken from Next before each exchange limits every wait to calls
 * made after that point, so an earlier reply in the same test cannot satisfy a later match.
 * Distinct tokens and user ids keep each test's call log apart in the stub, and the tests read and
 * write config files in the shared server project directly.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Agent.Models;
using Agent.Services.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Agent.Tests.Telegram.TelegramFixture;

namespace Agent.Tests.Telegram;

/// <summary>
/// The single bot (telegram.yml) and the bots of bots.yml through the running server, a user
/// writing to them through the Bot API stand-in and the chats running on the mini backend against
/// the model stand-in (which answers "run: cmd" with a bash call and echoes other prompts, markup
/// included). Each test uses its own bot token and Telegram user.
/// </summary>
[Collection("server")]
public class TelegramJobsTests(ServerFixture server, TelegramFixture tg) : IClassFixture<TelegramFixture>
{
    /// <summary>
    /// Registered by StartSingleBot and then selected with /model; the bots.yml entries and the
    /// task chat name it too.
    /// </summary>
    private const string Model = "tg-mini";

    /// <summary>
    /// telegram.yml, bots.yml and the tag transcript folders are all read or written through this
    /// path.
    /// </summary>
    private string ConfigPath(string name) => Path.Combine(server.ProjectPath, ".cyririo", name);

    /// <summary>Saves telegram.yml through the route (which restarts the bot) after adding the model.</summary>
    private async Task<HttpClient> StartSingleBot(string token, long userId, bool showToolCalls = false, object? tag = null)
    {
        // The model is posted before the bot config so that NewChat can later select it; its
        // variables point the mini backend at the fixture's model server URL.
        var client = await server.CreateAuthorizedClientAsync();
        await client.PostAsJsonAsync($"/api/models/{Model}", new
        {
            variables = new[] { "AGENT_BACKEND=mini", $"MINI_BASE_URL={tg.ModelUrl}", "MINI_API=anthropic-messages", "MINI_API_KEY=k", "MODEL=local/m1", "MINI_PROVIDER=local" }
        });
        // tag defaults to a disabled object, so only a test that passes one gets group mention
        // triggers.
        var saved = await client.PostAsJsonAsync("/api/telegram/config", new
        {
            enabled = true, botToken = token, webUrl = "http://ui.test", allowedUserIds = new[] { userId.ToString() },
            showToolCalls, tag = tag ?? new { enabled = false }
        });
        // A failed save throws here instead of surfacing later as a wait timeout.
        saved.EnsureSuccessStatusCode();
        // Returns once the stub counts two polls, or silently after about 15 s (150 × 100 ms), so
        // the test's first message is not posted too early.
        await tg.WaitPolling(token);
        return client;
    }

    /// <summary>/new then /model: a fresh agent chat on the mini backend; returns its id.</summary>
    private async Task<int> NewChat(string token, long userId)
    {
        // One cursor serves both waits below; their texts differ, so the second can only match the
        // model confirmation.
        var since = await tg.Next(token);
        await tg.Say(token, userId, "/new Telegram chat");
        var link = Text(await tg.WaitForText(token, since, "http://ui.test/"));
        await tg.Say(token, userId, "/model " + Model);
        await tg.WaitForText(token, since, "Active model set to: " + Model);
        return int.Parse(link[(link.LastIndexOf('/') + 1)..]);
    }

    /// <summary>
    /// The masked GET keeps only the token's last five characters behind "****"; posting that
    /// masked config back must keep the stored token while the other changed field is saved.
    /// </summary>
    [Fact]
    public async Task The_config_routes_mask_the_token_keep_it_on_save_and_report_the_connection()
    {
        // The asserted username follows the token's numeric prefix, the same pattern the group
        // test expects for 1007.
        using var client = await StartSingleBot("1001:configtoken", 501);
        var status = await client.GetFromJsonAsync<JsonElement>("/api/telegram/status");
        Assert.True(status.GetProperty("connected").GetBoolean());
        Assert.Equal("standin1001_bot", status.GetProperty("botUsername").GetString());

        var masked = await client.GetFromJsonAsync<TelegramBotConfig>("/api/telegram/config");
        Assert.Equal("****token", masked!.BotToken);
        masked.ShowThinking = true;
        (await client.PostAsJsonAsync("/api/telegram/config", masked)).EnsureSuccessStatusCode();

        var raw = await client.GetFromJsonAsync<TelegramBotConfig>("/api/telegram/raw-config");
        Assert.Equal("1001:configtoken", raw!.BotToken);
        Assert.True(raw.ShowThinking);
        Assert.Contains("botToken: 1001:configtoken", File.ReadAllText(ConfigPath("telegram.yml")));
    }

    /// <summary>
    /// With an empty allow list the bot answers /new only with the sender's id as Markdown code,
    /// and creates no chat.
    /// </summary>
    [Fact]
    public async Task With_no_allowed_users_the_bot_tells_a_private_user_their_id_and_nothing_else()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        (await client.PostAsJsonAsync("/api/telegram/config", new { enabled = true, botToken = "1009:openbot", allowedUserIds = Array.Empty<string>() })).EnsureSuccessStatusCode();
        await tg.WaitPolling("1009:openbot");
        var since = await tg.Next("1009:openbot");
        await tg.Say("1009:openbot", 909, "/new");
        var reply = await tg.WaitForText("1009:openbot", since, "`909`");
        Assert.Equal("Markdown", reply.GetProperty("params").GetProperty("parse_mode").GetString(), ignoreCase: true);
        // The pause gives any later reply time to reach the stub; without it the negative check
        // below could pass before a chat link was sent.
        await Task.Delay(500);
        Assert.DoesNotContain(await tg.Sent("1009:openbot", since), c => Text(c).Contains("http://"));
    }

    /// <summary>
    /// showToolCalls makes the bot post a pending-tool checklist line before the command's result.
    /// </summary>
    [Fact]
    public async Task A_private_prompt_asking_for_a_command_comes_back_with_the_checklist_and_the_result()
    {
        const string token = "1002:privatebot";
        using var client = await StartSingleBot(token, 601, showToolCalls: true);
        await NewChat(token, 601);

        var since = await tg.Next(token);
        // "slow: 1" makes each model reply take a second, so the turn does not end while its tool
        // call is still being relayed.
        await tg.Say(token, 601, "run: echo telegram-$((20+22))\nslow: 1");
        // Matching "telegram-42" rather than the literal prompt proves the shell expanded
        // $((20+22)), so the command really ran.
        var answer = await tg.WaitFor(token, since, c => Method(c) == "sendMessage" && Text(c).Contains("telegram-42"));
        Assert.Equal("Html", answer.GetProperty("params").GetProperty("parse_mode").GetString(), ignoreCase: true);

        var calls = await tg.Sent(token, since);
        // A typing indicator must have been sent during the turn.
        Assert.Contains(calls, c => Method(c) == "sendChatAction");
        // The tool checklist comes first (its edits as tools finish depend on the order in which
        // the relays run).
        Assert.Contains(calls.TakeWhile(c => !Text(c).Contains("telegram-42")), c => Method(c) == "sendMessage" && Text(c) == "⏳ Bash echo telegram-$((20+22))");
    }

    /// <summary>
    /// "slow: 60" keeps the turn running long enough for /stop to reach it, and the chat status
    /// route then confirms the stop.
    /// </summary>
    [Fact]
    public async Task Stop_ends_a_running_turn()
    {
        const string token = "1003:stopbot";
        using var client = await StartSingleBot(token, 701);
        var chatId = await NewChat(token, 701);

        var since = await tg.Next(token);
        await tg.Say(token, 701, "slow: 60\ntake your time");
        // Waiting for the typing action ensures the turn has begun before /stop is sent.
        await tg.WaitFor(token, since, c => Method(c) == "sendChatAction");
        await tg.Say(token, 701, "/stop");
        await tg.WaitForText(token, since, $"Stopped chat: #{chatId}");
        var status = await client.GetFromJsonAsync<JsonElement>($"/api/chat/{chatId}/status");
        Assert.False(status.GetProperty("isActive").GetBoolean());
    }

    /// <summary>
    /// Two chats are made so that the second is current; /resume then has to list the first by its
    /// title and switch back to it.
    /// </summary>
    [Fact]
    public async Task Help_resume_skill_and_model_commands_answer_and_keyboard_choices_come_back_as_callbacks()
    {
        const string token = "1004:commandbot";
        using var client = await StartSingleBot(token, 801);
        var first = await NewChat(token, 801);
        await NewChat(token, 801);

        var since = await tg.Next(token);
        await tg.Say(token, 801, "/help");
        await tg.WaitForText(token, since, "/resume <id>");
        await tg.Say(token, 801, "/resume");
        await tg.WaitForText(token, since, $"/resume {first} — Telegram chat");
        await tg.Say(token, 801, $"/resume {first}");
        await tg.WaitForText(token, since, $"http://ui.test/{first}");
        await tg.Say(token, 801, "/skill nosuchskill");
        // Either wording passes, so the test does not depend on which skills are active.
        await tg.WaitFor(token, since, c => Method(c) == "sendMessage" && (Text(c).Contains("not found") || Text(c).Contains("No activated skills")));
        await tg.Say(token, 801, "/bogus");
        await tg.WaitForText(token, since, "Unknown command");

        await tg.Say(token, 801, "/model");
        // The model keyboard lists one button per row; NewChat already selected the model, so its
        // button carries the ✅ mark.
        var keyboard = await tg.WaitForText(token, since, "Select a model");
        var button = keyboard.GetProperty("params").GetProperty("reply_markup").GetProperty("inline_keyboard").EnumerateArray()
            .Select(row => row[0]).Single(b => b.GetProperty("callback_data").GetString() == "model:" + Model);
        Assert.Equal("✅ " + Model, button.GetProperty("text").GetString());
        // The stub returns the id of the callback it injected; the bot must answer that same query
        // with text naming the model.
        var cq = await tg.Post(token, "callback", new { user_id = 801, chat_id = 801, message_id = MessageId(keyboard), data = "model:" + Model });
        await tg.WaitFor(token, since, c => Method(c) == "answerCallbackQuery"
            && c.GetProperty("params").GetProperty("callback_query_id").GetString() == cq.GetProperty("callback_query_id").GetString()
            && c.GetProperty("params").GetProperty("text").GetString()!.Contains(Model));

        // The resumed chat gets the prompts.
        await tg.Say(token, 801, "which chat is this");
        await tg.WaitForText(token, since, "which chat is this");
    }

    /// <summary>
    /// A question block in the model's echoed reply is turned into a keyboard: one toggle per
    /// option and a final row whose first button continues.
    /// </summary>
    [Fact]
    public async Task Question_markup_becomes_toggle_buttons_and_continue_sends_the_answer_to_the_agent()
    {
        const string token = "1005:questionbot";
        using var client = await StartSingleBot(token, 851);
        await NewChat(token, 851);

        var since = await tg.Next(token);
        await tg.Say(token, 851, """pick <agent.question header="Color" question="Which color?"><agent.option label="Red"/><agent.option label="Blue"/></agent.question>""");
        var question = await tg.WaitFor(token, since, c => Method(c) == "sendMessage" && Text(c).Contains("<b>Color</b>"));
        var rows = question.GetProperty("params").GetProperty("reply_markup").GetProperty("inline_keyboard");
        // rows[0][1] is the second option, Blue; its data q:0:1 is the one pressed below.
        Assert.Equal("q:0:1", rows[0][1].GetProperty("callback_data").GetString());
        var cont = rows[rows.GetArrayLength() - 1][0].GetProperty("callback_data").GetString()!;
        Assert.StartsWith("c:", cont);
        // All three presses refer to this message, as Telegram would for buttons under it.
        var telegramId = MessageId(question);

        // Continue before any choice is refused with an alert; a toggle redraws the keyboard.
        await tg.Post(token, "callback", new { user_id = 851, chat_id = 851, message_id = telegramId, data = cont });
        // show_alert set to true is how the refusal of an empty Continue shows.
        await tg.WaitFor(token, since, c => Method(c) == "answerCallbackQuery" && c.GetProperty("params").TryGetProperty("show_alert", out var alert) && alert.GetBoolean());
        await tg.Post(token, "callback", new { user_id = 851, chat_id = 851, message_id = telegramId, data = "q:0:1" });
        // The toggle edits the keyboard in place, marking the pressed option with ✓.
        await tg.WaitFor(token, since, c => Method(c) == "editMessageReplyMarkup"
            && c.GetProperty("params").GetProperty("reply_markup").GetProperty("inline_keyboard")[0][1].GetProperty("text").GetString() == "✓ Blue");

        await tg.Post(token, "callback", new { user_id = 851, chat_id = 851, message_id = telegramId, data = cont });
        // Once confirmed, the question message text shows the question and the chosen answer.
        await tg.WaitForText(token, since, "✅ Which color?\nBlue");
        // The answer goes to the agent as the next prompt, which the model stand-in echoes.
        await tg.WaitFor(token, since, c => Method(c) == "sendMessage" && Text(c).Contains("You asked") && Text(c).Contains("Blue"));
    }

    /// <summary>
    /// An agent button's callback data binds it to the chat it came from; pressing it sends its
    /// prompt, which the model turns into a bash call.
    /// </summary>
    [Fact]
    public async Task An_agent_button_press_sends_its_prompt_into_the_chat()
    {
        const string token = "1006:buttonbot";
        using var client = await StartSingleBot(token, 861);
        var chatId = await NewChat(token, 861);

        var since = await tg.Next(token);
        await tg.Say(token, 861, """choose <agent.button caption="Go on" prompt="run: echo button-pressed"/>""");
        // The whole call is searched because the caption lives in the reply markup, not
        // necessarily in the text.
        var offer = await tg.WaitFor(token, since, c => Method(c) == "sendMessage" && c.ToString().Contains("Go on"));
        var data = offer.GetProperty("params").GetProperty("reply_markup").GetProperty("inline_keyboard")[0][0].GetProperty("callback_data").GetString()!;
        // The chat id in the data ties the press to this chat even if another chat became current.
        Assert.StartsWith($"ab:{chatId}:", data);

        await tg.Post(token, "callback", new { user_id = 861, chat_id = 861, message_id = MessageId(offer), data });
        // "returned" together with the echoed output shows the button's prompt ran as a command.
        await tg.WaitFor(token, since, c => Method(c) == "sendMessage" && Text(c).Contains("returned") && Text(c).Contains("button-pressed"));
        // The offer message's keyboard is edited after the press, matched by its message id.
        await tg.WaitFor(token, since, c => Method(c) == "editMessageReplyMarkup" && c.GetProperty("params").GetProperty("message_id").GetInt32() == MessageId(offer));
    }

    /// <summary>
    /// Of the first three group messages only the third triggers: the first has no trigger, and the
    /// second names the nickname but comes from a user outside the allow list.
    /// </summary>
    [Fact]
    public async Task In_a_group_the_bot_answers_only_allowed_users_who_mention_it_and_records_the_transcript()
    {
        const string token = "1007:groupbot";
        using var client = await StartSingleBot(token, 871, tag: new { enabled = true, nicknames = new[] { "agent" }, recordTranscripts = true, respondInReply = true });
        object Group(long user, string text, object? entities = null) =>
            new { user_id = user, chat_id = -1007, chat_type = "supergroup", chat_title = "Team", text, entities };

        var since = await tg.Next(token);
        await tg.Post(token, "message", Group(871, "just talking"));
        await tg.Post(token, "message", Group(872, "agent help"));
        // The mention entity spans offset 0, length 16, exactly "@standin1007_bot" (1 + 15
        // characters).
        var mention = await tg.Post(token, "message", Group(871, "@standin1007_bot help", new[] { new { type = "mention", offset = 0, length = 16 } }));
        var help = await tg.WaitForText(token, since, "Mention me (@standin1007_bot / agent)");
        // respondInReply makes the help a reply to the mention message, checked through
        // reply_parameters.
        Assert.Equal(mention.GetProperty("message_id").GetInt32(), help.GetProperty("params").GetProperty("reply_parameters").GetProperty("message_id").GetInt32());

        await tg.Post(token, "message", Group(871, "Agent: new Sprint"));
        await tg.WaitForText(token, since, "http://ui.test/");
        await tg.Post(token, "message", Group(871, "agent model " + Model));
        await tg.WaitForText(token, since, "Active model set to: " + Model);
        await tg.Post(token, "message", Group(871, "agent hello team"));
        await tg.WaitFor(token, since, c => Method(c) == "sendMessage" && Text(c).Contains("hello team") && Text(c).Contains("You asked"));
        // Exactly three plain replies (help, the /new link and the model confirmation) show the
        // two ignored messages got no answer.
        Assert.Equal(3, (await tg.Sent(token, since)).Count(c => Method(c) == "sendMessage" && !Text(c).Contains("You asked")));

        // Transcripts are kept per group in a folder named by its chat id, here -1007; "just
        // talking" is there although it never triggered, because recordTranscripts logs every
        // group message.
        var transcript = Path.Combine(ConfigPath("tag"), "-1007");
        var text = await WaitForFile(transcript, "You asked");
        Assert.Contains("just talking", text);
        Assert.Contains("# Transcript — Team", text);
    }

    /// <summary>
    /// Polls for up to 20 s (100 × 200 ms), joining the text of every file in the folder.
    /// </summary>
    private static async Task<string> WaitForFile(string dir, string content)
    {
        for (var i = 0; i < 100; i++)
        {
            // A folder that does not exist yet counts as empty text, so the loop keeps waiting
            // instead of throwing.
            var text = Directory.Exists(dir) ? string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText)) : "";
            if (text.Contains(content))
                return text;
            await Task.Delay(200);
        }
        // The exception message carries the folder for diagnosis.
        throw new TimeoutException(dir);
    }

    /// <summary>
    /// Writing bots.yml alone must start its bots; the single bot is set up only to obtain a client
    /// and to register the model.
    /// </summary>
    [Fact]
    public async Task A_bot_added_to_bots_yml_starts_without_a_restart_relays_its_blocks_and_follows_task_chats()
    {
        // The single bot's token is not used later in the test.
        using var client = await StartSingleBot("1008:unused", 1);
        var bots = $"""
            bots:
              desk:
                title: Desk
                botToken: "2001:deskbot"
                model: {Model}
                allowedUserIds: ["901"]
            """;
        // No route is called; the running server has to pick up the written file by itself.
        File.WriteAllText(ConfigPath("bots.yml"), bots);
        // WaitForBot checks the bots status route, and WaitPolling then confirms the stub saw the
        // new bot poll.
        await WaitForBot(client, "desk");
        await tg.WaitPolling("2001:deskbot");

        var since = await tg.Next("2001:deskbot");
        await tg.Say("2001:deskbot", 901, "reply with <agent.message>Hello **there**</agent.message> only");
        var block = await tg.WaitFor("2001:deskbot", since, c => Method(c) == "sendMessage" && Text(c) == "Hello <b>there</b>");
        Assert.Equal("Html", block.GetProperty("params").GetProperty("parse_mode").GetString(), ignoreCase: true);
        Assert.DoesNotContain(await tg.Sent("2001:deskbot", since), c => Text(c).Contains("You asked"));
        // The new file's Created and Changed events start the bot once: one message, one answer.
        await Task.Delay(2000);
        // Had the bot started twice, the block would arrive twice; the two-second pause lets any
        // duplicate arrive first.
        Assert.Single(await tg.Sent("2001:deskbot", since), c => Method(c) == "sendMessage" && Text(c) == "Hello <b>there</b>");
        // The bot writes the chat it created back into bots.yml; the regex requires a nonzero
        // first digit.
        Assert.Matches(@"chatId: [1-9]", File.ReadAllText(ConfigPath("bots.yml")));

        // A second bot starts from the file alone.
        File.WriteAllText(ConfigPath("bots.yml"), bots + "\n  side:\n    botToken: \"2002:sidebot\"\n    model: " + Model + "\n    allowedUserIds: [\"902\"]\n");
        await WaitForBot(client, "side");

        // The remote API lists the bots and binds one to a chat it creates.
        var apiKey = Environment.GetEnvironmentVariable("AGENT_API_KEY");
        // The server checks the X-API-Key header against this hashed value; the old value is
        // restored in finally so later tests see no change.
        Environment.SetEnvironmentVariable("AGENT_API_KEY", ServerFixture.Sha256("telegram-key"));
        try
        {
            using var remote = server.Factory.CreateClient();
            remote.DefaultRequestHeaders.Add("X-API-Key", "telegram-key");
            var listed = await remote.GetFromJsonAsync<JsonElement>("/api/remote/bots");
            Assert.Contains(listed.GetProperty("bots").EnumerateArray(), b => b.GetProperty("id").GetString() == "side" && b.GetProperty("running").GetBoolean());
            // Creating a chat with a botId binds that bot to the new chat, which bots.yml then
            // records.
            var created = await (await remote.PostAsJsonAsync("/api/remote/chats", new { title = "Remote", botId = "side" })).Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(created.GetProperty("botLinked").GetBoolean());
            Assert.Contains($"chatId: {created.GetProperty("chatId").GetInt32()}", File.ReadAllText(ConfigPath("bots.yml")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("AGENT_API_KEY", apiKey);
        }

        // A task that starts a chat for the bot rebinds it; the chat's output reaches the user.
        var notifier = server.Factory.Services.GetRequiredService<IBotsNotifier>();
        var chatService = server.Factory.Services.GetRequiredService<Agent.Services.ChatService>();
        var taskChat = chatService.CreateChat(new Agent.Data.Chat { Title = "Task chat", Model = Model });
        // Notifying about a task chat rebinds the desk bot to it, as the status route's
        // currentChatId then confirms.
        await notifier.NotifyTaskChatCreatedAsync("desk", new TaskConfig { Title = "Nightly", Bot = "desk" }, taskChat);
        var status = await client.GetFromJsonAsync<JsonElement>("/api/bots/status");
        Assert.Contains(status.GetProperty("bots").EnumerateArray(), b => b.GetProperty("id").GetString() == "desk" && b.GetProperty("currentChatId").GetInt64() == taskChat);
        // The cursor is taken after the rebind, so only output from the enqueued message can match
        // below.
        since = await tg.Next("2001:deskbot");
        // The message is queued straight into the task chat; its echo must reach the private chat
        // whose id is the allowed user 901.
        await server.Factory.Services.GetRequiredService<Agent.Services.MessageQueueProcessingService>().EnqueueMessageAsync(taskChat, "nightly report");
        await tg.WaitFor("2001:deskbot", since, c => Method(c) == "sendMessage" && Text(c).Contains("nightly report")
            && c.GetProperty("params").GetProperty("chat_id").GetInt64() == 901);
    }

    /// <summary>
    /// Polls the bots status route for up to 20 s (100 × 200 ms) until the bot with this id reports
    /// running, then throws with the id.
    /// </summary>
    private static async Task WaitForBot(HttpClient client, string id)
    {
        for (var i = 0; i < 100; i++)
        {
            var status = await client.GetFromJsonAsync<JsonElement>("/api/bots/status");
            if (status.GetProperty("bots").EnumerateArray().Any(b => b.GetProperty("id").GetString() == id && b.GetProperty("running").GetBoolean()))
                return;
            await Task.Delay(200);
        }
        throw new TimeoutException(id);
    }
}
