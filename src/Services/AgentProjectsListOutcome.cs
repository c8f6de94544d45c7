namespace ProjectFlow.Agent.Services;

/// <summary>
/// Resultado de <see cref="ProjectFlowApiClient.TryListAgentProjectsAsync"/>.
/// </summary>
public enum AgentProjectsListOutcome
{
    Success,
    Unreachable,
    Unauthorized,
}
