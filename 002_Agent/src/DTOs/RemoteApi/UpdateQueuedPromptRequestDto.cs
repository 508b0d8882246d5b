using System.Text.Json.Serialization;

namespace Agent.DTOs.RemoteApi
{
    /// <summary>
    /// DTO for updating a queued prompt.
    /// </summary>
    public class UpdateQueuedPromptRequestDto
    {
        /// <summary>
        /// The prompt message user wants to send to the agent.
        /// </summary>
        [JsonPropertyName("prompt")]
        public string Prompt { get; set; }
    }
}
