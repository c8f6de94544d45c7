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
}
