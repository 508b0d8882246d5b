// Example: embeds MiniAgent, sends two prompts to one session (the first asks for a command, run by
// the bash tool), prints the streamed events and the final text, then reopens the session file.
//
//   python3 stubs/ModelServer/model_server.py --port 18081
//   dotnet run --project examples/MiniAgentExample -- [baseUrl] [anthropic-messages|openai-completions]
//
// The model registry is a models.json written under MINI_AGENT_DIR (default: a temp folder), with
// one provider "local" pointing at baseUrl; sessions go to $MINI_AGENT_DIR/agent-sessions.
using MiniAgent;
using MiniAgent.Core;
using MiniAgent.Events;
using MiniAgent.Types;

// The default points at the stub model server started on port 18081.
var baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:18081";
var api = args.Length > 1 ? args[1] : "anthropic-messages";
// An unset or empty MINI_AGENT_DIR both fall back to a folder under the system temp path.
var agentDir = Environment.GetEnvironmentVariable("MINI_AGENT_DIR") is { Length: > 0 } dir
    ? dir
    : Path.Combine(Path.GetTempPath(), "mini-agent-example");
Directory.CreateDirectory(agentDir);
// OpenAI-compatible servers are addressed with the /v1 prefix in baseUrl.
var providerUrl = api == "openai-completions" ? baseUrl.TrimEnd('/') + "/v1" : baseUrl;
// In the $$ raw string only {{…}} interpolates, so the single braces stay literal JSON. The apiKey
// names LOCAL_MODEL_KEY, which the Variables map below is given.
File.WriteAllText(Path.Combine(agentDir, "models.json"), $$"""
    {
      "providers": {
        "local": {
          "baseUrl": "{{providerUrl}}",
          "api": "{{api}}",
          "apiKey": "$LOCAL_MODEL_KEY",
          "models": [ { "id": "m1", "reasoning": true, "contextWindow": 200000, "maxTokens": 4096,
                        "cost": { "input": 3, "output": 15 } } ]
        }
      }
    }
    """);

// The same map is passed to the reopened session, so it finds the same agent folder and key.
// LOCAL_MODEL_KEY falls back to "local-key" when it is unset.
var variables = new Dictionary<string, string>
{
    ["MINI_AGENT_DIR"] = agentDir,
    ["LOCAL_MODEL_KEY"] = Environment.GetEnvironmentVariable("LOCAL_MODEL_KEY") ?? "local-key",
};
// "local/m1" matches the provider and model id written into models.json above.
var options = new MiniAgentOptions
{
    ModelPattern = "local/m1:low",
    WorkingDirectory = Directory.GetCurrentDirectory(),
    Variables = variables,
    WarningSink = warning => Console.WriteLine("[warning] " + warning),
};

// This variable is declared outside the using block so the path is still available after the
// session is disposed.
string? sessionFile;
using (var session = new MiniAgentSession(options))
{
    // The handler is attached before the first prompt so the streamed events of both prompts are
    // printed.
    session.EventReceived += PrintEvent;
    // The second prompt depends on the first one's answer staying in the same session.
    foreach (var prompt in new[] { "Which files are in this folder?\nrun: ls -1 | head -5", "Thanks. Summarise that in one line." })
    {
        Console.WriteLine($"\n>>> {prompt}");
        var result = await session.PromptAsync(prompt);
        if (!result.Success)
        {
            Console.WriteLine("Prompt failed: " + result.ErrorMessage);
            // The top-level program returns an int, so a failed prompt ends the run with exit code
            // 1.
            return 1;
        }

        // Earlier assistant messages in the result can be tool-call turns, so the last one is
        // taken as the reply.
        var final = result.Messages.OfType<AssistantMessage>().Last();
        // Only text blocks are joined, which leaves out thinking and tool calls.
        Console.WriteLine("=== final text: " + string.Concat(final.Content.OfType<TextContent>().Select(block => block.Text)));
        Console.WriteLine($"=== usage: in {final.Usage.Input}, out {final.Usage.Output}, cost ${final.Usage.Cost.Total:0.000000}");
    }

    sessionFile = session.SessionFile;
    Console.WriteLine($"\nstate: {session.GetState().ModelPattern}, session file {sessionFile}");
}

// Reopen the session from its file and show the conversation it restores.
using (var reopened = new MiniAgentSession(new MiniAgentOptions { SessionFile = sessionFile!, Variables = variables }))
{
    // The reopened session is built from the file alone. It restores the messages of both prompts.
    var messages = reopened.GetMessages();
    Console.WriteLine($"\nreopened {reopened.SessionId}: {messages.Count} messages");
    foreach (var message in messages)
    {
        // A user message's Content may not be a string. In that case the as-cast gives null, which
        // is printed as "(blocks)".
        var text = message switch
        {
            UserMessage user => user.Content as string ?? "(blocks)",
            AssistantMessage assistant => string.Join(" ", assistant.Content.Select(Describe)),
            ToolResultMessage tool => string.Concat(tool.Content.OfType<TextContent>().Select(block => block.Text)),
            _ => string.Empty,
        };
        // Replacing line endings keeps each message on one console line.
        Console.WriteLine($"  {message.Role}: {text.ReplaceLineEndings(" | ")}");
    }
}

return 0;

// Block types not matched here are shown by their Type name.
static string Describe(AgentContent block) => block switch
{
    TextContent text => text.Text,
    ThinkingContent thinking => $"(thinking: {thinking.Thinking})",
    ToolCallContent call => $"(tool call {call.Name} {string.Join(", ", call.Arguments.Select(pair => pair.Key + "=" + pair.Value))})",
    _ => block.Type,
};

static Task PrintEvent(MiniAgentEvent evt)
{
    // The two delta patterns must come before the general MessageUpdateEvent arm, which takes
    // every other update by its type name. Events not listed print an empty detail.
    var detail = evt switch
    {
        MessageUpdateEvent { Event: TextDeltaEvent delta } => "text_delta " + delta.Delta,
        MessageUpdateEvent { Event: ThinkingDeltaEvent delta } => "thinking_delta " + delta.Delta,
        MessageUpdateEvent update => update.Event.Type,
        ToolExecutionStartEvent start => $"{start.ToolName} {string.Join(", ", start.Args.Select(pair => pair.Key + "=" + pair.Value))}",
        ToolExecutionEndEvent end => (end.IsError ? "error: " : string.Empty) + string.Concat(end.Result.Select(block => block.Text)),
        MessageEndEvent end => "stop " + end.Message.StopReason,
        _ => string.Empty,
    };
    Console.WriteLine($"[{evt.Type}] {detail.ReplaceLineEndings(" | ")}");
    // The handler does all its work synchronously, so it returns an already completed task.
    return Task.CompletedTask;
}
