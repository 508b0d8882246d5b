namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// A JSON-RPC error response from the dsh runtime (a frame with an <c>error</c>
/// object). The wire code/message are preserved verbatim for diagnostics.
/// </summary>
public class DshRpcException : Exception
{
    /// <summary>The raw JSON-RPC error code from the dsh response frame.</summary>
    public int Code { get; }

    /// <summary>
    /// The message must be non-null; the client substitutes a fallback when the wire message is
    /// absent.
    /// </summary>
    public DshRpcException(int code, string message)
        : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Includes the wire code so logs show it without inspecting the property.
    /// </summary>
    public override string ToString() => $"dsh rpc error {Code}: {Message}";
}
