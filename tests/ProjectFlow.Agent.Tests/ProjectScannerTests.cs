/*
 * Tests ProjectScanner.ScanFile, which turns a file relative to a root into context entries: one
 * per class or record in a C# file, each with its namespace and 1-based line span, and a single
 * whole-file entry with empty namespace and class for other files.
 */
using ProjectFlow.Agent.Models.Context;

namespace ProjectFlow.Agent.Tests;

public sealed class ProjectScannerTests
{
    [Fact]
    public void Nested_types_get_entries_of_their_own_and_enums_none()
    {
        var root = TestFiles.NewDirectory();
        File.WriteAllText(Path.Combine(root, "Outer.cs"), """
            namespace Demo.Nested;

            public sealed class Outer
            {
                private sealed record Inner(int Value);

                public enum Kind { A, B }
            }
            """);

        var entries = ProjectScanner.ScanFile("Outer.cs", root);

        Assert.Equal([("Outer", 3, 8), ("Inner", 5, 5)], entries.Select(e => (e.Class, e.LineStart, e.LineEnd)));
        Assert.All(entries, e => Assert.Equal("Demo.Nested", e.Namespace));
        // The outer entry's snapshot still holds the nested record's text.
        Assert.Contains(entries[0].Snapshot, l => l.Contains("record Inner"));
    }

    [Fact]
    public void Non_cs_file_is_one_whole_file_entry()
    {
        var root = TestFiles.NewDirectory();
        File.WriteAllText(Path.Combine(root, "site.css"), "body {\n  margin: 0;\n}");

        var entry = Assert.Single(ProjectScanner.ScanFile("site.css", root));

        // The three-line CSS gives a span of 1 to 3 and a snapshot of its lines without the
        // newlines.
        Assert.Equal(("site.css", "", "", 1, 3), (entry.File, entry.Namespace, entry.Class, entry.LineStart, entry.LineEnd));
        Assert.Equal(["body {", "  margin: 0;", "}"], entry.Snapshot);
    }
}
