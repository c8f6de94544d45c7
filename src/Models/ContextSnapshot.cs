namespace ProjectFlow.Agent.Models;

/// <summary>
/// Snapshot de contexto de um projeto, consumido pelo agente local.
/// </summary>
public sealed class ContextSnapshot
{
    public Guid ProjectId { get; set; }
    public string ProjectName { get; set; } = string.Empty;

    /// <summary>Contexto técnico do projeto</summary>
    public string? ProjectDescription { get; set; }

    /// <summary>Entradas de contexto técnico do projeto.</summary>
    public List<Models.Context.ContextEntry> ContextEntries { get; set; } = new();

    /// <summary>Registros recentes do projeto</summary>
    public List<ContextEntry> RecentEntries { get; set; } = new();

    public DateTime GeneratedAt { get; set; }
    /// <summary>
    /// Set by the producer of the snapshot; the shown code does not tie it to the list counts.
    /// </summary>
    public int TotalEntries { get; set; }
}

public sealed class ContextEntry
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }
}
