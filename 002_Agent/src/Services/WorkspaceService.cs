namespace Agent.Services;

/// <summary>
/// The folder the agents work in: the project folder (AGENT_PROJECT_PATH).
/// </summary>
public class WorkspaceService
{
    private readonly ProjectSettingsService _projectSettingsService;

    public WorkspaceService(ProjectSettingsService projectSettingsService)
    {
        _projectSettingsService = projectSettingsService;
    }

    public string GetWorkspacePath() => _projectSettingsService.GetProjectRoot();

    public string GetCurrentDirectory() => _projectSettingsService.GetProjectRoot();
}
