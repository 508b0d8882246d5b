using Agent.Models;

namespace Agent.Services.AgentBackends
{
    /// <summary>
    /// Configuration for a single agent backend invocation
    /// </summary>
    public class AgentBackendConfig
    {
        /// <summary>
        /// Chat ID for database operations
        /// </summary>
        public int ChatId { get; set; }

        /// <summary>
        /// Message to send to the LLM
        /// </summary>
        public string Message { get; set; } = "";

        /// <summary>
        /// Whether to enable plan mode
        /// </summary>
        public bool PlanMode { get; set; }

        /// <summary>
        /// Whether to enable thinking mode
        /// </summary>
        public bool ThinkingMode { get; set; }

        /// <summary>
        /// Session ID for UI broadcasts
        /// </summary>
        public string? SessionId { get; set; }

        /// <summary>
        /// Model to use (backend-specific)
        /// </summary>
        public string? Model { get; set; }

        /// <summary>
        /// Images to include with the message
        /// </summary>
        public List<ImageData>? Images { get; set; }

        /// <summary>
        /// Optional callback invoked when a user message is saved to the database.
        /// This allows the controller to start listening for user interrupts.
        /// </summary>
        public Func<Task>? OnMessageSavedToChat { get; set; }
    }
}
