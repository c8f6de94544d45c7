/*
 * Mutable settings for the agent: API URL, client credentials and a sync interval.
 */
namespace ProjectFlow.Agent.Models;

public sealed class AgentSettings
{
    public string ApiUrl { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 5 when not set.
    /// </summary>
    public int SyncIntervalMinutes { get; set; } = 5;
}
