namespace ProjectFlow.Agent.Models.Context;

/// <summary>
/// Which file types the agent stages and commits: code and content files read as plain text, plus documents.
/// </summary>
public static class TrackedFileTypes
{
    public static readonly string[] ContentExtensions = [".cs", ".xaml", ".html", ".cshtml", ".css", ".js", ".md", ".txt"];
    public static readonly string[] DocumentExtensions = [".doc", ".docx", ".xls", ".xlsx", ".pdf", ".xml"];

    /// <summary>
    /// Yields "*.cs *.xaml ... *.txt :(exclude)docs/project/current-state.md" and leaves out the
    /// document types. The path must stay const, because a later static readonly field would still
    /// be null here.
    /// </summary>
    public static readonly string ContentPathspec = string.Join(' ', ContentExtensions.Select(e => "*" + e)) + " :(exclude)" + GeneratedContextFileRelativePath;

    /// <summary>
    /// The artifact the agent itself generates. Without this exclusion, staging `ContentPathspec` sweeps the
    /// generated file right into the commit — then the very next turn reads the tree as "changed and uncommitted
    /// again" and regenerates it, forever.
    /// </summary>
    public const string GeneratedContextFileRelativePath = "docs/project/current-state.md";
}
