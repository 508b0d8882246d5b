using MiniAgent;

namespace Agent.Models;

/// <summary>
/// miniagent.yml (camelCase): named MiniAgent profiles, chosen by AGENT_BACKEND=mini/&lt;name&gt;.
/// </summary>
public class MiniAgentYml
{
    public Dictionary<string, MiniAgentProfile>? Profiles { get; set; }
}
