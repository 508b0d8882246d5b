/*
 * Classifies a message attachment as either an image or a file.
 */
namespace Agent.Models;

public enum AgentMessageAttachmentKind
{
    Image,
    File
}
