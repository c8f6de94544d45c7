using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Services;
using CodeEntry = ProjectFlow.Agent.Models.Context.ContextEntry;

namespace ProjectFlow.Agent.Tests;

public sealed class ContextFileWriterTests
{
    [Fact]
    public async Task Code_is_grouped_by_file_in_first_appearance_order()
    {
        var snapshot = new ContextSnapshot
        {
            ProjectName = "App",
            ContextEntries =
            [
                new CodeEntry { File = "A.cs", Namespace = "Demo", Class = "First" },
                new CodeEntry { File = "B.cs", Class = "Second" },
                new CodeEntry { File = "A.cs", Namespace = "Demo", Class = "Third" },
            ],
        };

        var state = await WriteAsync(snapshot, ["b.pdf", "A.docx"]);

        Assert.Single(state.Split('\n'), l => l.Trim() == "### `A.cs`");
        var order = new[] { "### `A.cs`", "#### Demo.First", "#### Demo.Third", "### `B.cs`", "#### Second", "- `A.docx`", "- `b.pdf`" }
            .Select(h => state.IndexOf(h, StringComparison.Ordinal));
        Assert.Equal(order.Order(), order);
        Assert.DoesNotContain(-1, order);
    }

    [Fact]
    public async Task Empty_snapshot_writes_every_empty_section()
    {
        var state = await WriteAsync(new ContextSnapshot { ProjectName = "App" }, []);

        Assert.Contains("_Nenhuma entrada de contexto registrada._", state);
        Assert.Contains("_Nenhum bloco de código capturado ainda._", state);
        Assert.Contains("_Nenhum documento encontrado._", state);
    }

    private static async Task<string> WriteAsync(ContextSnapshot snapshot, IReadOnlyList<string> documents)
    {
        var folder = TestFiles.NewDirectory();
        await new ContextFileWriter().WriteAsync(new LocalProject { LocalPath = folder }, snapshot, documents);
        return File.ReadAllText(Path.Combine(folder, "docs", "project", "current-state.md"));
    }
}
