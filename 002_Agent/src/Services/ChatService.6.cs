namespace Agent.Services;

public partial class ChatService
{
}
