/*
 * Renders a context snapshot plus a list of project document paths into Markdown and overwrites
 * docs/project/current-state.md inside the project's local folder, creating docs/project if
 * needed. BuildMarkdown writes a header with the project name, generation time and entry count. It
 * follows with recent entries, then captured code blocks grouped by file, then the document list.
 * Each section prints an italic placeholder line when its list is empty, and the headings and
 * placeholders are in Portuguese.
 */
using System.IO;
using System.Text;
using ProjectFlow.Agent.Models;

namespace ProjectFlow.Agent.Services;

public sealed class ContextFileWriter
{
    public async Task WriteAsync(
        LocalProject project,
        ContextSnapshot snapshot,
        IReadOnlyList<string> documentPaths,
        CancellationToken ct = default)
    {
        // Both checks run before any directory is created, so a blank path never creates
        // docs/project relative to the working directory.
        if (string.IsNullOrWhiteSpace(project.LocalPath))
        {
            throw new InvalidOperationException("O caminho local do projeto não foi informado.");
        }

        if (!Directory.Exists(project.LocalPath))
        {
            throw new DirectoryNotFoundException($"Caminho do projeto não existe: {project.LocalPath}");
        }

        var projectDir = Path.Combine(project.LocalPath, "docs", "project");
        Directory.CreateDirectory(projectDir);

        var filePath = Path.Combine(projectDir, "current-state.md");
        var markdown = BuildMarkdown(snapshot, documentPaths);
        await File.WriteAllTextAsync(filePath, markdown, Encoding.UTF8, ct);
    }

    private static string BuildMarkdown(ContextSnapshot snapshot, IReadOnlyList<string> documentPaths)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"# Estado atual — {snapshot.ProjectName}");
        sb.AppendLine();
        sb.AppendLine($"**Gerado em:** {snapshot.GeneratedAt:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"**Total de entradas:** {snapshot.TotalEntries}");

        // The description becomes a blockquote only when non-blank, and a multi-line description
        // gets the > marker on its first line only.
        if (!string.IsNullOrWhiteSpace(snapshot.ProjectDescription))
        {
            sb.AppendLine();
            sb.AppendLine($"> {snapshot.ProjectDescription}");
        }

        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();

        if (snapshot.RecentEntries.Count == 0)
        {
            sb.AppendLine("_Nenhuma entrada de contexto registrada._");
        }
        else
        {
            sb.AppendLine("## Entradas recentes");
            sb.AppendLine();

            foreach (var entry in snapshot.RecentEntries)
            {
                sb.AppendLine($"### {entry.Title}");
                sb.AppendLine($"_{entry.CreatedAt:dd/MM/yyyy HH:mm}_");
                sb.AppendLine();
                if (!string.IsNullOrWhiteSpace(entry.Description))
                {
                    sb.AppendLine(entry.Description);
                    sb.AppendLine();
                }
                sb.AppendLine("---");
                sb.AppendLine();
            }
        }

        AppendContextEntries(sb, snapshot);

        AppendDocumentPaths(sb, documentPaths);

        return sb.ToString();
    }

    private static void AppendContextEntries(StringBuilder sb, ContextSnapshot snapshot)
    {
        sb.AppendLine("## Código monitorado (capturado automaticamente)");
        sb.AppendLine();

        // The section heading is written even when there are no entries.
        if (snapshot.ContextEntries.Count == 0)
        {
            sb.AppendLine("_Nenhum bloco de código capturado ainda._");
            return;
        }

        // GroupBy keeps files in the order of their first entry and keeps entry order within each
        // file.
        var grouped = snapshot.ContextEntries.GroupBy(e => e.File);

        foreach (var fileGroup in grouped)
        {
            sb.AppendLine($"### `{fileGroup.Key}`");
            sb.AppendLine();

            foreach (var entry in fileGroup)
            {
                // Without a namespace the heading is just the class name, e.g. Foo instead of
                // My.App.Foo.
                var fqn = string.IsNullOrWhiteSpace(entry.Namespace)
                    ? entry.Class
                    : $"{entry.Namespace}.{entry.Class}";

                sb.AppendLine($"#### {fqn}");
                sb.AppendLine($"_linhas {entry.LineStart}-{entry.LineEnd}_");
                sb.AppendLine();

                if (entry.References.Count > 0)
                {
                    sb.AppendLine($"Referências: {string.Join(", ", entry.References)}");
                    sb.AppendLine();
                }

                sb.AppendLine("```csharp");
                foreach (var codeLine in entry.Snapshot)
                {
                    sb.AppendLine(codeLine);
                }
                sb.AppendLine("```");
                sb.AppendLine();
            }
        }
    }

    /// <summary>
    /// Lists the paths only; the documents' contents are never read here.
    /// </summary>
    private static void AppendDocumentPaths(StringBuilder sb, IReadOnlyList<string> documentPaths)
    {
        sb.AppendLine("## Documentos do projeto (não indexados)");
        sb.AppendLine();

        if (documentPaths.Count == 0)
        {
            sb.AppendLine("_Nenhum documento encontrado._");
            return;
        }

        sb.AppendLine("Conteúdo não capturado (binário ou dado estruturado) — apenas o caminho é listado.");
        sb.AppendLine();

        // Paths are sorted ordinally ignoring case, so the list comes out in the same order
        // whatever order the caller supplies.
        foreach (var docPath in documentPaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            sb.AppendLine($"- `{docPath}`");
        }
    }
}
