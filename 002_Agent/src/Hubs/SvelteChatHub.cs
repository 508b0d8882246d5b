using Agent.DTOs;
using Agent.Services.SpeechRecognition;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Agent.Hubs;

/// <summary>
/// The real-time channel of the web front end. The server sends events to all clients or to a
/// chat's group (named by the chat id); a client joins the group of the chat it shows, and
/// streams microphone audio for live transcription.
/// </summary>
[Authorize]
public class SvelteChatHub : Hub
{
    private readonly SpeechStreamService _speechStreamService;

    public SvelteChatHub(SpeechStreamService speechStreamService)
    {
        _speechStreamService = speechStreamService;
    }

    public Task JoinChat(int chatId) => Groups.AddToGroupAsync(Context.ConnectionId, chatId.ToString());

    public Task LeaveChat(int chatId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, chatId.ToString());

    /// <summary>
    /// Starts a live transcription stream; results come back as speechStreamResult.
    /// </summary>
    public Task<string?> StartSpeechStream(string language, string ggmlModelName) =>
        _speechStreamService.StartAsync(Context.ConnectionId, language, ggmlModelName);

    /// <summary>
    /// Appends 16 kHz mono 16-bit PCM audio to a stream.
    /// </summary>
    public void AppendSpeechChunk(string streamId, byte[] pcm) => _speechStreamService.AppendChunk(streamId, pcm);

    public Task StopSpeechStream(string streamId) => _speechStreamService.StopAsync(streamId);

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _speechStreamService.DropConnection(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}

public record QueuedMessagesEvent(string Type, int ChatId, List<QueuedMessageDto> QueuedMessages);
