/*
 * Tests the sync paths against the shared in-process API: GitWatcherService sending changed files
 * as context entries and recording HEAD, BackgroundSyncService writing current-state.md into the
 * linked folder and reporting through LastStatus and LastError, and the scan, apply and prune flow
 * with ProjectScanner. Repositories come from TestFiles.NewRepository with one initial commit.
 * Each test links a project, usually makes it current, and builds services over settings pointing
 * at the API URL; TrackedFiles lists what git tracks so prune can drop entries of removed files.
 */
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
        // The committed Calc has no members and this edit stays uncommitted, so the watcher must
        // pick it up from the working tree.
        File.WriteAllText(Path.Combine(repo, "Calc.cs"), "namespace Demo;\n\npublic sealed class Calc\n{\n    public int One() => 1;\n}\n");
        var (id, _) = await TestFiles.LinkProjectAsync(api, url, repo);
        await api.SetCurrentAgentProjectAsync(url, id);
        var watcher = new GitWatcherService(await TestFiles.SettingsForAsync(url), api);

        await watcher.SyncNowAsync();

        var entry = Assert.Single((await api.GetSnapshotAsync(url, id))!.ContextEntries);
        Assert.Equal(("Calc.cs", "Demo", "Calc"), (entry.File, entry.Namespace, entry.Class));
        var head = GitWatcherService.RunGit(repo, "rev-parse HEAD").Trim();
        // The watcher stores the repository's HEAD hash on the linked project.
        Assert.Equal(head, Assert.Single(await api.ListAgentProjectsAsync(url)).LastCommitHash);

        // Pruning with an empty list clears the entries; the second sync leaves them empty, so the
        // same uncommitted change is not sent again.
        await api.PruneContextEntriesAsync(url, id, []);
        await watcher.SyncNowAsync();
        Assert.Empty((await api.GetSnapshotAsync(url, id))!.ContextEntries);
    }

    [Fact]
    public async Task Git_watcher_is_not_stalled_by_a_long_stream_of_git_warnings()
    {
        var (api, url) = await TestFiles.NewAgentAsync();
        // Folders of 200 characters and file names of about 207 make every per-file git warning
        // long, so 150 of them add up to a large stderr stream.
        var folder = new string('d', 200) + "/" + new string('e', 200);
        var files = Enumerable.Range(0, 150).Select(i => $"{folder}/{i:000}{new string('f', 200)}.md").ToList();
        var repo = TestFiles.NewRepository(files.Select(f => (f, "a\n")).ToArray());
        // Com autocrlf, o git avisa no stderr, arquivo por arquivo, que o LF vai virar CRLF.
        GitWatcherService.RunGit(repo, "config core.autocrlf true");
        files.ForEach(f => File.WriteAllText(Path.Combine(repo, f), "a\nb\n"));
        var (id, _) = await TestFiles.LinkProjectAsync(api, url, repo);
        await api.SetCurrentAgentProjectAsync(url, id);
        var watcher = new GitWatcherService(await TestFiles.SettingsForAsync(url), api);

        // WaitAsync caps the sync at 60 seconds, so a watcher stuck on git output fails the test
        // instead of hanging it.
        await watcher.SyncNowAsync().WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal(150, (await api.GetSnapshotAsync(url, id))!.ContextEntries.Count);
    }

    [Fact]
    public async Task Snapshot_sync_writes_current_state_and_reports_a_missing_folder()
    {
        var (api, url) = await TestFiles.NewAgentAsync();
        var folder = TestFiles.NewDirectory();
        var (id, _) = await TestFiles.LinkProjectAsync(api, url, folder);
        await api.SetCurrentAgentProjectAsync(url, id);
        // The registered entry must show up as a "###" heading and the applied Calc entry as a
        // "####" heading of namespace and class.
        await api.RegisterEntryAsync(url, id, "Fila de eventos", "Eventos passam por uma fila.");
        await api.ApplyContextEntriesAsync(url, id, [new ContextEntry { File = "Calc.cs", Namespace = "Demo", Class = "Calc", Snapshot = ["class Calc { }"] }]);
        var sync = new BackgroundSyncService(await TestFiles.SettingsForAsync(url), api, new ContextFileWriter(), new DocSyncRotationService());

        await sync.SyncCurrentProjectAsync();

        var state = File.ReadAllText(Path.Combine(folder, "docs", "project", "current-state.md"));
        Assert.Contains("### Fila de eventos", state);
        Assert.Contains("#### Demo.Calc", state);
        Assert.StartsWith("Sincronizado", sync.LastStatus);
        Assert.Null(sync.LastError);

        // Pointing the link at a subfolder that was never created makes the next sync record a
        // "não existe" error.
        await api.SetAgentProjectLocalPathAsync(url, id, Path.Combine(folder, "apagada"));
        await sync.SyncCurrentProjectAsync();
        Assert.Contains("não existe", sync.LastError);
    }

    [Fact]
    public async Task Background_sync_records_an_unreadable_settings_file_and_still_stops()
    {
        var (api, _) = await TestFiles.NewAgentAsync();
        var settingsPath = Path.Combine(TestFiles.NewDirectory(), "agent.settings.json");
        // Invalid JSON in the settings file; the loop below polls up to 100 times at 50 ms, about
        // 5 seconds, for LastError, and StopAsync must still complete.
        File.WriteAllText(settingsPath, "{ corrompido");
        var sync = new BackgroundSyncService(new AgentSettingsService(settingsPath), api, new ContextFileWriter(), new DocSyncRotationService());

        await sync.StartAsync();
        for (var i = 0; i < 100 && sync.LastError is null; i++)
            await Task.Delay(50);
        await sync.StopAsync();

        Assert.NotNull(sync.LastError);
        Assert.Equal("Erro ao sincronizar.", sync.LastStatus);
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

        // Only files with a content extension are scanned; Shapes.cs yields two entries, one per
        // class.
        var entries = TrackedFiles(repo)
            .Where(f => TrackedFileTypes.ContentExtensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            .SelectMany(f => ProjectScanner.ScanFile(f, repo))
            .ToList();
        Assert.True((await api.ApplyContextEntriesAsync(url, id, entries)).Success);
        // The order follows git ls-files, which lists Old.cs before Shapes.cs.
        Assert.Equal(["Old", "Circle", "Square"], (await api.GetSnapshotAsync(url, id))!.ContextEntries.Select(e => e.Class));

        // 201 entries exceed the 200-item limit, so the whole call fails with a validation
        // message.
        var tooMany = await api.ApplyContextEntriesAsync(url, id, Enumerable.Range(0, 201).Select(i => new ContextEntry { File = $"F{i}.cs" }).ToList());
        Assert.False(tooMany.Success);
        Assert.Contains("ContextEntries cannot have more than 200 items", tooMany.Error);

        // git rm takes Old.cs out of the index, so TrackedFiles no longer lists it and prune drops
        // its entry.
        GitWatcherService.RunGit(repo, "rm -q Old.cs");
        Assert.True((await api.PruneContextEntriesAsync(url, id, TrackedFiles(repo))).Success);
        Assert.Equal(["Circle", "Square"], (await api.GetSnapshotAsync(url, id))!.ContextEntries.Select(e => e.Class));
    }

    private static List<string> TrackedFiles(string repo) =>
        GitWatcherService.RunGit(repo, "ls-files").Split('\n').Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
}
