namespace Agent.Services.AgentBackends;

/// <summary>Backend-native replay: resume the backend thread and fork it at the requested message id.</summary>
public interface IResumableFromMessage
{
  /// <summary>Returns the new backend thread/session id. The caller assigns it to a DB child chat.</summary>
  Task<int> ResumeFromMessageAsync(int messageId);
}
