namespace Agent.Services.YandexDisk;

/// <summary>Whether the per-chat FIFO has work to do and what it is currently doing. Surfaced on /ping.</summary>
public enum QueueState
{
  /// <summary>
  /// The two Waiting states cover the autofix pause after a chat is processed.
  /// </summary>
  Idle,
  ProcessingChat,
  WaitingAutofixGrace,
  WaitingAutofixDone
}
