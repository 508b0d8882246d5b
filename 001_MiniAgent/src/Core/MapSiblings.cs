/*
 * Declares the sink that a mapper reports mapped messages, token updates, a session file and
 * settled turns to, plus the four mapped message kinds.
 */
using MiniAgent.Events;
using MiniAgent.Providers;
using MiniAgent.Tools;
using MiniAgent.Types;

namespace MiniAgent.Core;

internal interface IMiniAgentMapperSink
{
    void Save(MiniAgentMappedMessage message, MiniAgentEvent source);
    void Update(MiniAgentMappedMessage message);
    void UpdateTokens(MiniAgentMappedMessage message);
    void RaiseSessionId(string sessionFile);
    void TurnSettled();
}

internal enum MiniAgentMappedMessageType { Output, ToolUse, ToolResult, Error }
