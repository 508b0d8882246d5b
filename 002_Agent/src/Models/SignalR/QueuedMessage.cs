/*
 * Queued message record with id, text, untyped content and a pause flag that is false by default.
 */
namespace Agent.Models.SignalR;

public record QueuedMessage(int Id, string Message, object Content, bool IsPaused = false);
