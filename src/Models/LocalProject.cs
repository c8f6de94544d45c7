/*
 * Tracks a project on local disk, linking its id and key to a folder path.
 */
namespace ProjectFlow.Agent.Models;

/// <summary>
/// Projeto gerenciado localmente pelo agente.
/// </summary>
public sealed class LocalProject
{
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ProjectKey { get; set; } = string.Empty;
    public string LocalPath { get; set; } = string.Empty;
    /// <summary>
    /// Both stay null until set.
    /// </summary>
    public DateTime? LastSyncAt { get; set; }
    public string? LastCommitHash { get; set; }
    public bool IsCurrent { get; set; }
}
