/*
 * Immutable record pairing an id and text with an optional pause flag.
 */
namespace Agent.Services;

public record QueueReplacementItem(int Id, string Text, bool? IsPaused);
