/*
 * Uses Roslyn for C# files and a plain line split for all other files. A missing path or root, a
 * missing file or any exception yields an empty list instead of an error.
 */
using System.IO;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace ProjectFlow.Agent.Models.Context;

/// <summary>
/// Extracts the full <see cref="ContextEntry"/> set for ONE file as it currently exists on disk — the same metadata
/// <c>DiffParser</c> builds for changed code, but for a file that has no diff. Code files are indexed by type
/// declaration (one entry each, with that type's snapshot); everything else gets a single whole-file entry.
/// </summary>
public static class ProjectScanner
{
    public static List<ContextEntry> ScanFile(string relativeFilePath, string repositoryRoot)
    {
        if (string.IsNullOrWhiteSpace(relativeFilePath) || string.IsNullOrWhiteSpace(repositoryRoot))
        {
            return [];
        }

        try
        {
            // Repository paths use '/', which is converted to the platform separator before
            // combining.
            var fullPath = Path.Combine(repositoryRoot, relativeFilePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(fullPath))
            {
                return [];
            }

            var source = File.ReadAllText(fullPath);
            // The extension test ignores case, so ".CS" is also parsed as code.
            if (!string.Equals(Path.GetExtension(relativeFilePath), ".cs", StringComparison.OrdinalIgnoreCase))
            {
                var lines = source.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                return
                [
                    new ContextEntry
                    {
                        File = relativeFilePath,
                        Namespace = string.Empty,
                        Class = string.Empty,
                        LineStart = 1,
                        LineEnd = lines.Count,
                        References = [],
                        Snapshot = lines,
                    },
                ];
            }

            var tree = CSharpSyntaxTree.ParseText(source);
            var root = tree.GetRoot();
            var text = tree.GetText();

            var entries = new List<ContextEntry>();
            // DescendantNodes includes nested types, so a nested class gets its own entry and also
            // appears inside its outer type's snapshot. Enums and delegates are not
            // TypeDeclarationSyntax, so a file holding only those yields an empty list.
            foreach (var type in root.DescendantNodes().OfType<TypeDeclarationSyntax>())
            {
                var span = type.Span;
                // Zero-based Roslyn line numbers are shifted to one-based.
                var lineStart = text.Lines.GetLineFromPosition(span.Start).LineNumber + 1;
                var lineEnd = text.Lines.GetLineFromPosition(span.End).LineNumber + 1;
                // BaseNamespaceDeclarationSyntax covers both block and file-scoped namespaces, and
                // a type outside any namespace gets an empty name.
                var ns = type.Ancestors().OfType<BaseNamespaceDeclarationSyntax>().FirstOrDefault();
                // Unlike DiffParser, which limits references to a hunk's span, this collects every
                // identifier in the whole type.
                var references = type
                    .DescendantNodes()
                    .OfType<IdentifierNameSyntax>()
                    .Select(n => n.Identifier.Text)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
                // The snapshot includes the type's leading trivia, such as doc comments, which its
                // line range leaves out.
                var snapshot = type.ToFullString().Split('\n').Select(l => l.TrimEnd('\r')).ToList();

                entries.Add(new ContextEntry
                {
                    File = relativeFilePath,
                    Namespace = ns?.Name.ToString() ?? string.Empty,
                    Class = type.Identifier.Text,
                    LineStart = lineStart,
                    LineEnd = lineEnd,
                    References = references,
                    Snapshot = snapshot,
                });
            }

            return entries;
        }
        catch
        {
            return [];
        }
    }
}
