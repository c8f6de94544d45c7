/*
 * Tests that rotating doc-sync.md keeps the fifteen newest dated "##" sections and turns older
 * ones into one-line bullets under a "Histórico resumido" heading, each bullet ending with its
 * scope in backticks. The DocSync helper writes a preamble plus a given number of generated
 * entries into docs/project under a fresh root. Each test runs the service on that root and reads
 * the file back.
 */
using ProjectFlow.Agent.Services;

namespace ProjectFlow.Agent.Tests;

public sealed class DocSyncRotationServiceTests
{
    [Fact]
    public async Task Keeps_fifteen_entries_and_demotes_the_oldest_with_their_scope()
    {
        // 18 entries minus the 15 kept leaves 3 to demote, entries 1 to 3, whose scopes are
        // escopo-b to escopo-d.
        var (root, path) = DocSync("# Doc sync\n\n---\n\n", 18);

        Assert.True(await new DocSyncRotationService().RotateIfNeededAsync(root));

        var text = File.ReadAllText(path);
        Assert.StartsWith("# Doc sync\n\n---\n\n## Histórico resumido\n\n- 2026-01-01 entrada 1 — `escopo-b`\n- 2026-01-02 entrada 2 — `escopo-c`\n- 2026-01-03 entrada 3 — `escopo-d`\n\n---\n\n## 2026-01-04 entrada 4\n", text);
        Assert.Equal(15, text.Split('\n').Count(l => l.StartsWith("## 2026-")));
        // A second run returns false, so rotation changes nothing once the file is within the
        // limit.
        Assert.False(await new DocSyncRotationService().RotateIfNeededAsync(root));
    }

    [Fact]
    public async Task An_existing_history_is_kept_before_the_new_bullets()
    {
        // With 16 entries only entry 1 is demoted, and its bullet must follow the history bullet
        // already in the preamble instead of replacing it.
        var (root, path) = DocSync("# Doc sync\n\n---\n\n## Histórico resumido\n\n- 2025-12-31 antiga\n\n---\n\n", 16);

        await new DocSyncRotationService().RotateIfNeededAsync(root);

        Assert.Contains("## Histórico resumido\n\n- 2025-12-31 antiga\n- 2026-01-01 entrada 1 — `escopo-b`\n\n---\n\n## 2026-01-02", File.ReadAllText(path));
    }

    private static (string Root, string Path) DocSync(string preamble, int entries)
    {
        var root = TestFiles.NewDirectory();
        var path = Path.Combine(root, "docs", "project", "doc-sync.md");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, preamble + string.Concat(Enumerable.Range(1, entries)
            .Select(i => $"## 2026-01-{i:00} entrada {i}\n\n**Escopo:** `escopo-{(char)('a' + i)}`\n\nTexto.\n\n")));
        return (root, path);
    }
}
