/*
 * Holds two shapes: a project's id, name and key, and the result of a registration check.
 */
namespace ProjectFlow.Agent.Models;

public sealed class ProjectResponse
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ProjectKey { get; set; } = string.Empty;
}

public sealed class ProjectVerifyResult
{
    public bool IsRegistered { get; set; }
    /// <summary>
    /// These are nullable, unlike the matching ProjectResponse fields, so check them before use.
    /// </summary>
    public Guid? ProjectId { get; set; }
    public string? ProjectKey { get; set; }
    public string? Name { get; set; }
    public string? Message { get; set; }
}
