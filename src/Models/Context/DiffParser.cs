/*
 * Turns unified diff text into ContextEntry records, one for each hunk that adds at least one
 * line. Parse walks the lines and tracks the current file from "+++" headers and the new-side
 * start and count from "@@" headers. It collects hunk body lines until the next header, where the
 * local FlushHunk emits an entry. ExtractMetadata then reads the file under the repository root:
 * for C# it widens the entry to the enclosing type declaration, and for other files it returns the
 * whole file. On any failure the entry keeps the hunk's own range and added lines.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace ProjectFlow.Agent.Models.Context;

public static class DiffParser
{
    /// <summary>
    /// A deleted file's "+++ /dev/null" also counts as a header, with no file name, so it ends the
    /// previous hunk instead of joining it.
    /// </summary>
    private static readonly Regex FileHeaderRegex = new(@"^\+\+\+ (?:b/(.+)|/dev/null\r?)$", RegexOptions.Compiled);
    /// <summary>
    /// Captures the new-side start and optional count, so "@@ -10,3 +12,5 @@" gives start 12 and
    /// count 5, while "+12" with no count is read as count 1.
    /// </summary>
    private static readonly Regex HunkHeaderRegex = new(@"^@@ -\d+(?:,\d+)? \+(\d+)(?:,(\d+))? @@", RegexOptions.Compiled);

    public static List<ContextEntry> Parse(string diff, string repositoryRoot)
    {
        var entries = new List<ContextEntry>();
        // Splitting on '\n' alone leaves a trailing '\r' on each line, so collected hunk lines can
        // keep it; header file names are trimmed below.
        var lines = diff.Split('\n');
        var currentFile = string.Empty;
        var hunkLineStart = 0;
        var hunkLineCount = 0;
        var hunkLines = new List<string>();
        var inHunk = false;

        void FlushHunk()
        {
            // Nothing is emitted when no hunk is open or the hunk body is empty.
            if (!inHunk || hunkLines.Count == 0)
            {
                return;
            }

            // Only added lines, with the '+' stripped, form the fallback snapshot, so a hunk made
            // only of deletions produces no entry.
            var snapshot = hunkLines.Where(line => line.StartsWith('+')).Select(line => line[1..]).ToList();
            if (snapshot.Count == 0)
            {
                return;
            }

            // For example, start 12 and count 5 give lineEnd 16, the hunk's last line on the new
            // side.
            var lineEnd = hunkLineStart + hunkLineCount - 1;
            var metadata = ExtractMetadata(currentFile, hunkLineStart, lineEnd, repositoryRoot);
            // Metadata values win where present, so a C# hunk inside a type becomes an entry
            // spanning that whole type's lines and text.
            entries.Add(new ContextEntry
            {
                File = currentFile,
                Namespace = metadata.NamespaceName,
                Class = metadata.ClassName,
                LineStart = metadata.LineStart ?? hunkLineStart,
                LineEnd = metadata.LineEnd ?? lineEnd,
                References = metadata.References,
                Snapshot = metadata.Snapshot ?? snapshot,
            });

            hunkLines.Clear();
            inHunk = false;
        }

        foreach (var line in lines)
        {
            // File headers are tested before hunk headers and before collecting, so a "+++" line
            // is never taken as an added line.
            var fileMatch = FileHeaderRegex.Match(line);
            if (fileMatch.Success)
            {
                FlushHunk();
                // For "+++ /dev/null" group 1 does not match and Value is empty, so hunks that
                // follow get no metadata.
                currentFile = fileMatch.Groups[1].Value.Trim();
                continue;
            }

            var hunkMatch = HunkHeaderRegex.Match(line);
            if (hunkMatch.Success)
            {
                FlushHunk();
                hunkLineStart = int.Parse(hunkMatch.Groups[1].Value);
                hunkLineCount = hunkMatch.Groups[2].Success ? int.Parse(hunkMatch.Groups[2].Value) : 1;
                inHunk = true;
                continue;
            }

            // Lines before the first hunk header, such as "diff --git", "index" and "---", are
            // skipped because inHunk is still false.
            if (inHunk)
            {
                hunkLines.Add(line);
            }
        }

        // The last hunk has no following header to trigger its flush.
        FlushHunk();
        return entries;
    }

    private static (string NamespaceName, string ClassName, List<string> References, List<string>? Snapshot, int? LineStart, int? LineEnd) ExtractMetadata(
        string relativeFilePath,
        int lineStart,
        int lineEnd,
        string repositoryRoot)
    {
        // Each early exit returns empty names, no references and null snapshot and lines, which
        // makes FlushHunk fall back to the hunk's own data.
        if (string.IsNullOrWhiteSpace(relativeFilePath) || string.IsNullOrWhiteSpace(repositoryRoot))
        {
            return (string.Empty, string.Empty, [], null, null, null);
        }

        try
        {
            // Diff paths use '/', which is converted to the platform separator before combining.
            var fullPath = Path.Combine(repositoryRoot, relativeFilePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(fullPath))
            {
                return (string.Empty, string.Empty, [], null, null, null);
            }

            var source = File.ReadAllText(fullPath);
            if (!string.Equals(Path.GetExtension(relativeFilePath), ".cs", StringComparison.OrdinalIgnoreCase))
            {
                var lines = source.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                return (string.Empty, string.Empty, [], lines, 1, lines.Count);
            }

            var tree = CSharpSyntaxTree.ParseText(source);
            var root = tree.GetRoot();
            var text = tree.GetText();
            var lines2 = text.Lines;

            // Rejects a range that does not fit the file on disk, for example when the file
            // changed after the diff was taken.
            if (lineStart < 1 || lineEnd > lines2.Count)
            {
                return (string.Empty, string.Empty, [], null, null, null);
            }

            var spanStart = lines2[lineStart - 1].Start;
            var spanEnd = lines2[Math.Min(lineEnd, lines2.Count) - 1].End;
            var span = TextSpan.FromBounds(spanStart, spanEnd);

            // FindNode returns the smallest node covering the span, and walking its ancestors
            // finds the nearest enclosing type and namespace, so a hunk inside a nested class
            // names the nested class.
            var node = root.FindNode(span, getInnermostNodeForTie: true);
            var type = node.AncestorsAndSelf().OfType<TypeDeclarationSyntax>().FirstOrDefault();
            var ns = node.AncestorsAndSelf().OfType<BaseNamespaceDeclarationSyntax>().FirstOrDefault();

            // References come only from identifiers inside the hunk's span, not from the whole
            // type.
            var references = root
                .DescendantNodes(span)
                .OfType<IdentifierNameSyntax>()
                .Select(n => n.Identifier.Text)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            List<string>? snapshot = null;
            int? snapshotLineStart = null;
            int? snapshotLineEnd = null;
            if (type is not null)
            {
                // ToFullString includes leading and trailing trivia such as doc comments, while
                // the line numbers below come from Span, which excludes trivia, so the snapshot
                // can hold more lines than LineStart..LineEnd.
                snapshot = type.ToFullString().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                // Roslyn line numbers are zero-based, so one is added to match diff numbering.
                snapshotLineStart = text.Lines.GetLineFromPosition(type.Span.Start).LineNumber + 1;
                snapshotLineEnd = text.Lines.GetLineFromPosition(type.Span.End).LineNumber + 1;
            }

            return (ns?.Name.ToString() ?? string.Empty, type?.Identifier.Text ?? string.Empty, references, snapshot, snapshotLineStart, snapshotLineEnd);
        }
        catch
        {
            // Any I/O or parsing exception gives the same empty result, so one unreadable file
            // does not stop Parse.
            return (string.Empty, string.Empty, [], null, null, null);
        }
    }
}
