/*
 * End-to-end tests of the agent's project calls against the shared in-process API from TestFiles:
 * registering a project and writing its templates, listing linked projects with distinct outcomes
 * for a refused credential and an unreachable API, and switching, unlinking and purging projects.
 * Each test gets its own agent credential and unique project keys, so tests share one running API
 * without seeing each other's links. The "Templates" collection keeps these tests from running in
 * parallel with TemplateServiceTests, which temporarily moves the templates folder.
 */
using ProjectFlow.Agent.Services;

namespace ProjectFlow.Agent.Tests;

[Collection("Templates")]
public sealed class ProjectJobsTests
{
    [Fact]
    public async Task Registering_a_project_creates_it_links_the_folder_and_writes_the_templates()
    {
        var (api, url) = await TestFiles.NewAgentAsync();
        var folder = TestFiles.NewDirectory();
        var key = "app-" + Guid.NewGuid().ToString("N");

        // Calls return a pair whose first element is the result; an unused key verifies as not
        // registered.
        var (verified, _) = await api.VerifyProjectAsync(url, key);
        Assert.False(verified!.IsRegistered);
        var (created, _) = await api.CreateProjectAsync(url, "App", key);
        var (linked, _) = await api.SetAgentProjectLocalPathAsync(url, created!.Id, folder);
        Assert.Equal((created.Id, folder), (linked!.ProjectId, linked.LocalPath));
        // The assertions below check that the id, URL and credential land in AGENTS.md or
        // .mcp.json, that no "__" token is left, and that the secret sits only in .mcp.json, which
        // .gitignore then lists.
        var result = await new TemplateService().ApplyAsync(folder, url, "client-1", "secret-1", created.Id);

        Assert.True(result.Success);
        var agents = File.ReadAllText(Path.Combine(folder, "AGENTS.md"));
        var mcp = File.ReadAllText(Path.Combine(folder, ".mcp.json"));
        Assert.All(new[] { created.Id.ToString(), url, "client-1", "secret-1" }, value => Assert.Contains(value, agents + mcp));
        Assert.DoesNotContain("__", agents + mcp);
        Assert.DoesNotContain("secret-1", agents);
        Assert.Contains(".mcp.json", File.ReadAllLines(Path.Combine(folder, ".gitignore")));
        Assert.True(File.Exists(Path.Combine(folder, "docs", "project", "doc-sync.md")));
        Assert.Equal(created.Id, (await api.VerifyProjectAsync(url, key)).Result!.ProjectId);
        // Creating the same key again gives no result but an error message in the second element.
        Assert.Equal("Já existe um projeto com a chave \"" + key + "\".", (await api.CreateProjectAsync(url, "App", key)).Exception);
    }

    [Fact]
    public async Task Projects_list_returns_linked_projects_and_tells_a_refused_credential_from_an_unreachable_api()
    {
        var (api, url) = await TestFiles.NewAgentAsync();
        // LinkProjectAsync sets the local path but does not make the project current, hence
        // IsCurrent false below.
        var (id, _) = await TestFiles.LinkProjectAsync(api, url, "/repos/app");

        var listed = Assert.Single(await api.ListAgentProjectsAsync(url));

        Assert.Equal((id, "/repos/app", false), (listed.ProjectId, listed.LocalPath, listed.IsCurrent));
        Assert.Equal(AgentProjectsListOutcome.Success, (await api.TryListAgentProjectsAsync(url)).Outcome);
        // A fresh client with no credentials gets Unauthorized from the live API, while the
        // authenticated client gets Unreachable from a port nothing listens on.
        Assert.Equal(AgentProjectsListOutcome.Unauthorized, (await new ProjectFlowApiClient().TryListAgentProjectsAsync(url)).Outcome);
        Assert.Equal(AgentProjectsListOutcome.Unreachable, (await api.TryListAgentProjectsAsync(TestFiles.ClosedPortUrl())).Outcome);
    }

    [Fact]
    public async Task Project_detail_marks_active_removes_the_link_and_purges()
    {
        var (api, url) = await TestFiles.NewAgentAsync();
        var (first, firstKey) = await TestFiles.LinkProjectAsync(api, url, "/repos/first");
        var (second, secondKey) = await TestFiles.LinkProjectAsync(api, url, "/repos/second");

        Assert.True((await api.SetCurrentAgentProjectAsync(url, first)).Success);
        Assert.True((await api.SetCurrentAgentProjectAsync(url, second)).Success);
        // Making second current after first leaves only second marked.
        Assert.Equal([second], (await api.ListAgentProjectsAsync(url)).Where(p => p.IsCurrent).Select(p => p.ProjectId));

        // Removing drops only the link: the key still verifies as registered, whereas the purge
        // below also unregisters the key.
        Assert.True((await api.RemoveAgentProjectAsync(url, first)).Success);
        Assert.Equal([second], (await api.ListAgentProjectsAsync(url)).Select(p => p.ProjectId));
        Assert.True((await api.VerifyProjectAsync(url, firstKey)).Result!.IsRegistered);

        Assert.True((await api.PurgeProjectAsync(url, second)).Success);
        Assert.Empty(await api.ListAgentProjectsAsync(url));
        Assert.False((await api.VerifyProjectAsync(url, secondKey)).Result!.IsRegistered);

        // Once unlinked, making first current fails with an error containing 404, and repeating
        // remove or purge also fails.
        var notLinked = await api.SetCurrentAgentProjectAsync(url, first);
        Assert.False(notLinked.Success);
        Assert.Contains("404", notLinked.Error);
        Assert.False((await api.RemoveAgentProjectAsync(url, first)).Success);
        Assert.False((await api.PurgeProjectAsync(url, second)).Success);
    }
}
