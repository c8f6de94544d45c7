using ProjectFlow.Agent.Models.Context;
using ProjectFlow.Agent.Services;

namespace ProjectFlow.Agent.Tests;

public sealed class SyncJobsTests
{
    [Fact]
    public async Task Git_watcher_sends_an_uncommitted_change_once_and_records_the_commit()
    {
        var (api, url) = await TestFiles.NewAgentAsync();
        var repo = TestFiles.NewRepository(("Calc.cs", "namespace Demo;\n\npublic sealed class Calc\n{\n}\n"));
        File.WriteAllText(Path.Combine(repo, "Calc.cs"), "namespace Demo;\n\npublic sealed class Calc\n{\n    public int One() => 1;\n}\n");
        var (id, _) = await TestFiles.LinkProjectAsync(api, url, repo);
        await api.SetCurrentAgentProjectAsync(url, id);
        var watcher = new GitWatcherService(await TestFiles.SettingsForAsync(url), api);

        await watcher.SyncNowAsync();

        var entry = Assert.Single((await api.GetSnapshotAsync(url, id))!.ContextEntries);
        Assert.Equal(("Calc.cs", "Demo", "Calc"), (entry.File, entry.Namespace, entry.Class));
        var head = GitWatcherService.RunGit(repo, "rev-parse HEAD").Trim();
        Assert.Equal(head, Assert.Single(await api.ListAgentProjectsAsync(url)).LastCommitHash);

        await api.PruneContextEntriesAsync(url, id, []);
        await watcher.SyncNowAsync();
        Assert.Empty((await api.GetSnapshotAsync(url, id))!.ContextEntries);
    }

    [Fact]
    public async Task Snapshot_sync_writes_current_state_and_reports_a_missing_folder()
    {
        var (api, url) = await TestFiles.NewAgentAsync();
        var folder = TestFiles.NewDirectory();
        var (id, _) = await TestFiles.LinkProjectAsync(api, url, folder);
        await api.SetCurrentAgentProjectAsync(url, id);
        await api.RegisterEntryAsync(url, id, "Fila de eventos", "Eventos passam por uma fila.");
        await api.ApplyContextEntriesAsync(url, id, [new ContextEntry { File = "Calc.cs", Namespace = "Demo", Class = "Calc", Snapshot = ["class Calc { }"] }]);
        var sync = new BackgroundSyncService(await TestFiles.SettingsForAsync(url), api, new ContextFileWriter(), new DocSyncRotationService());

        await sync.SyncCurrentProjectAsync();

        var state = File.ReadAllText(Path.Combine(folder, "docs", "project", "current-state.md"));
        Assert.Contains("### Fila de eventos", state);
        Assert.Contains("#### Demo.Calc", state);
        Assert.StartsWith("Sincronizado", sync.LastStatus);
        Assert.Null(sync.LastError);

        await api.SetAgentProjectLocalPathAsync(url, id, Path.Combine(folder, "apagada"));
        await sync.SyncCurrentProjectAsync();
        Assert.Contains("não existe", sync.LastError);
    }

    [Fact]
    public async Task Scan_sends_one_entry_per_type_and_prune_drops_files_no_longer_tracked()
    {
        var (api, url) = await TestFiles.NewAgentAsync();
        var repo = TestFiles.NewRepository(
            ("Shapes.cs", "namespace Demo;\npublic sealed class Circle { }\npublic sealed class Square { }\n"),
            ("Old.cs", "namespace Demo;\npublic sealed class Old { }\n"),
            ("logo.png", "png"));
        var (id, _) = await TestFiles.LinkProjectAsync(api, url, repo);

        var entries = TrackedFiles(repo)
            .Where(f => TrackedFileTypes.ContentExtensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            .SelectMany(f => ProjectScanner.ScanFile(f, repo))
            .ToList();
        Assert.True((await api.ApplyContextEntriesAsync(url, id, entries)).Success);
        Assert.Equal(["Old", "Circle", "Square"], (await api.GetSnapshotAsync(url, id))!.ContextEntries.Select(e => e.Class));

        var tooMany = await api.ApplyContextEntriesAsync(url, id, Enumerable.Range(0, 201).Select(i => new ContextEntry { File = $"F{i}.cs" }).ToList());
        Assert.False(tooMany.Success);
        Assert.Contains("ContextEntries cannot have more than 200 items", tooMany.Error);

        GitWatcherService.RunGit(repo, "rm -q Old.cs");
        Assert.True((await api.PruneContextEntriesAsync(url, id, TrackedFiles(repo))).Success);
        Assert.Equal(["Circle", "Square"], (await api.GetSnapshotAsync(url, id))!.ContextEntries.Select(e => e.Class));
    }

    private static List<string> TrackedFiles(string repo) =>
        GitWatcherService.RunGit(repo, "ls-files").Split('\n').Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
}
