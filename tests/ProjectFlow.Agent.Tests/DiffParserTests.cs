using ProjectFlow.Agent.Models.Context;

namespace ProjectFlow.Agent.Tests;

public sealed class DiffParserTests
{
    [Fact]
    public void Hunk_in_a_cs_file_on_disk_gives_the_enclosing_type()
    {
        var root = TestFiles.NewDirectory();
        File.WriteAllText(Path.Combine(root, "Calc.cs"), """
            namespace Demo.Math;

            public sealed class Calc
            {
                public int Add(int a, int b) => a + b;
                public int Twice(int a) => Add(a, a);
            }
            """);
        const string diff = """
            diff --git a/Calc.cs b/Calc.cs
            --- a/Calc.cs
            +++ b/Calc.cs
            @@ -5,0 +6,1 @@
            +    public int Twice(int a) => Add(a, a);
            """;

        var entry = Assert.Single(DiffParser.Parse(diff, root));

        Assert.Equal(("Calc.cs", "Demo.Math", "Calc", 3, 7), (entry.File, entry.Namespace, entry.Class, entry.LineStart, entry.LineEnd));
        Assert.Contains(entry.Snapshot, l => l.Contains("public sealed class Calc"));
        Assert.Contains(entry.Snapshot, l => l.Contains("Add(int a, int b)"));
        Assert.Contains("Add", entry.References);
    }

    [Fact]
    public void Missing_file_keeps_the_new_side_range_and_the_added_lines()
    {
        const string diff = """
            +++ b/Gone.cs
            @@ -10,4 +12,3 @@
            +first
             kept
            +second
            @@ -30 +40 @@
            +only
            """;

        var entries = DiffParser.Parse(diff, TestFiles.NewDirectory());

        Assert.Equal([(12, 14), (40, 40)], entries.Select(e => (e.LineStart, e.LineEnd)));
        Assert.Equal(["first", "second"], entries[0].Snapshot);
        Assert.Equal(("", ""), (entries[0].Namespace, entries[0].Class));
    }

    [Fact]
    public void Deletion_only_hunks_and_a_deleted_file_give_nothing_and_a_non_cs_file_is_taken_whole()
    {
        var root = TestFiles.NewDirectory();
        File.WriteAllText(Path.Combine(root, "notes.md"), "# Notas\r\nnova\r\nfim");
        const string diff = """
            +++ b/Calc.cs
            @@ -3,2 +2,0 @@
            -removed
            -also removed
            diff --git a/Old.cs b/Old.cs
            deleted file mode 100644
            --- a/Old.cs
            +++ /dev/null
            @@ -1 +0,0 @@
            -gone
            +++ b/notes.md
            @@ -1,2 +1,3 @@
             # Notas
            +nova
             fim
            """;

        var entry = Assert.Single(DiffParser.Parse(diff, root));

        Assert.Equal(("notes.md", "", 1, 3), (entry.File, entry.Class, entry.LineStart, entry.LineEnd));
        Assert.Equal(["# Notas", "nova", "fim"], entry.Snapshot);
    }
}
