/*
 * Tests TemplateService.ApplyAsync on one folder across repeated runs: a doc-sync.md that already
 * has content is kept and reported as skipped, the token-bearing .mcp.json is rewritten with the
 * newest secret, the obsolete AGENT.md is removed, and .gitignore ends up with exactly one
 * .mcp.json line. The second test checks that a missing templates folder under the app's Assets
 * gives a failure result with a message. Both run in the "Templates" collection, so moving that
 * folder cannot break other template tests mid-run.
 */
using ProjectFlow.Agent.Services;

namespace ProjectFlow.Agent.Tests;

[Collection("Templates")]
public sealed class TemplateServiceTests
{
    [Fact]
    public async Task Neutral_files_with_content_stay_token_files_follow_the_template_and_obsolete_ones_go()
    {
        var folder = TestFiles.NewDirectory();
        var docSync = Path.Combine(folder, "docs", "project", "doc-sync.md");
        Directory.CreateDirectory(Path.GetDirectoryName(docSync)!);
        File.WriteAllText(docSync, "minhas anotações");
        File.WriteAllText(Path.Combine(folder, "AGENT.md"), "antigo");
        var templates = new TemplateService();

        var first = await templates.ApplyAsync(folder, "http://api", "client", "secret-1", Guid.NewGuid());
        var projectId = Guid.NewGuid();
        var second = await templates.ApplyAsync(folder, "http://api", "client", "secret-2", projectId);

        // Only the first run removes AGENT.md, since it is gone afterwards.
        Assert.Equal(["AGENT.md"], first.Removed);
        Assert.False(File.Exists(Path.Combine(folder, "AGENT.md")));
        Assert.Equal("minhas anotações", File.ReadAllText(docSync));
        // The skipped path is relative and uses the OS separator, so it is built with
        // Path.Combine.
        Assert.Contains(Path.Combine("docs", "project", "doc-sync.md"), second.Skipped);
        Assert.Contains("secret-2", File.ReadAllText(Path.Combine(folder, ".mcp.json")));
        // This overload demands that ".mcp.json" appear exactly once, so repeated runs must not
        // append it again.
        Assert.Single(File.ReadAllLines(Path.Combine(folder, ".gitignore")), ".mcp.json");

        // .mcp.json já igual ao template: a entrada do .gitignore volta mesmo assim.
        File.Delete(Path.Combine(folder, ".gitignore"));
        // Same inputs as before, so .mcp.json already matches the template, yet .gitignore must be
        // recreated with its entry.
        await templates.ApplyAsync(folder, "http://api", "client", "secret-2", projectId);
        Assert.Single(File.ReadAllLines(Path.Combine(folder, ".gitignore")), ".mcp.json");
    }

    [Fact]
    public async Task Missing_templates_folder_fails()
    {
        var templatesPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Templates");
        // Renaming rather than deleting lets the finally block restore the folder even when the
        // assertion fails.
        Directory.Move(templatesPath, templatesPath + ".off");
        try
        {
            var result = await new TemplateService().ApplyAsync(TestFiles.NewDirectory(), "http://api", "client", "secret", Guid.NewGuid());

            Assert.Equal((false, "Pasta de templates não encontrada."), (result.Success, result.Error));
        }
        finally
        {
            Directory.Move(templatesPath + ".off", templatesPath);
        }
    }
}
