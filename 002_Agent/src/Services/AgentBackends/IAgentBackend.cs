using Agent.Data;
using Agent.Models;

namespace Agent.Services.AgentBackends;

/// <summary>
/// Strategy abstraction over the three agent runtimes the product offers:
///
/// - ClaudeCode (<see cref="ClaudeCodeService"/>): spawns the <c>claude</c> CLI per turn and
///   bridges its stdin/stdout stream-json protocol.
/// - AnthropicApi (<see cref="LocalAgentService"/>): calls the Anthropic Messages API directly
///   with the product's own tools; also handles the proxy path for non-Anthropic backends.
/// - DeepSeekHarness (the forked dsh SDK runtime under <c>fork/deepseek-harness</c>): spawns a
///   managed <c>dsh-jsonrpc-agent</c> child per project and speaks the dsh protocol v1 over
///   JSON-RPC (tasks/resume, created/event/done).
///
/// <para>Lifecycle shape (deliberately uniform so <see cref="ChatMessageManager"/> stays
/// backend-agnostic): the long-lived per-chat object sends one user/skill turn at a time and
/// streams events back through events; a turn ends when <c>SendMessageAsync</c> returns. One
/// backend instance serves exactly one chat for its whole life.</para>
/// </summary>
public interface IAgentBackend : IDisposable
{
    /// <summary>
    /// One backend instance belongs to this chat for its whole lifetime.
    /// </summary>
    int ChatId { get; }

    /// <summary>A turn is running right now (including awaiting a permission answer).</summary>
    bool IsProcessing { get; }

    /// <summary>Backend-side thread id: Claude CLI session id / dsh thread id, for logging.</summary>
    string? CurrentSessionId { get; }

    /// <summary>
    /// Separate from IsProcessing: a child process can be alive between turns with no turn running.
    /// </summary>
    bool IsProcessRunning();

    /// <summary>
    /// True when <see cref="SendSkillInstructionAsync"/> actually reaches the model as a skill
    /// instruction. Claude adds it to the CLI system prompt; dsh has no such channel and would
    /// only persist a useless follow-up user turn behind the original prompt, so the `/skill`
    /// route answers 501 for those backends instead of faking success.
    /// </summary>
    bool HasSkillInstructionChannel { get; }

    /// <summary>
    /// Clears the processing flag without stopping the backend, so the UI can recover when a turn
    /// never reports its end.
    /// </summary>
    void ForceResetProcessing();

    /// <summary>
    /// Sends one user message and resolves when the turn ends.
    /// When <paramref name="sessionId"/> is null a new thread is started; otherwise the given
    /// external thread is resumed (dsh backend).
    /// </summary>
    /// <param name="onMessageSavedToChat">Durably persists the user message. Invoked before
    /// the network turn starts so canceling a slow startup cannot process user intent and
    /// then lose the row that triggered it.</param>
    Task<string> SendMessageAsync(string message, bool planMode = false, bool thinkingMode = false,
        string? sessionId = null, string? model = null, List<ImageData>? images = null,
        Func<Task>? onMessageSavedToChat = null);

    /// <summary>
    /// When addStopErrorMessage is false, the stop leaves no error row in the chat.
    /// </summary>
    Task StopAsync(bool addStopErrorMessage = true);

    /// <summary>
    /// Raised from backend threads; handlers must not assume they run on the request context.
    /// </summary>
    event Action<ChatMessage> OnMessageReceived;
    event Action<bool> OnProcessingStateChanged;
    /// <summary>Backend-side thread id became known/changed (parent link for subagent chats).</summary>
    event Action<string> OnSessionIdChanged;
    event Action<PermissionRequestContent>? OnPermissionRequestReceived;

    /// <summary>
    /// A receipt that the model invoked a host tool we explicitly do not execute in this SDK
    /// runtime context (`AskUserQuestion`, `task_trigger_run_immediately`). Diagnostic only; the
    /// resulting legible refusal row is persisted by ChatMessageManager.
    /// </summary>
    event Action<string>? OnDeferredToolReceived;
}
