using System.IO;

namespace ProjectFlow.Agent.Services;

/// <summary>
/// Copies bundled templates into a project folder; files carrying tokens are rewritten to match,
/// others are only created, and retired files are deleted first.
/// </summary>
public sealed class TemplateService
{
    // Arquivos com tokens substituídos são reconciliados SEMPRE (projetos antigos
    // ficam corrigidos sem precisar remover nada à mão). Os demais arquivos
    // só são criados se ainda não existirem ou estiverem vazios.
    private static readonly HashSet<string> AlwaysReconciled = new(StringComparer.OrdinalIgnoreCase)
    {
        "AGENTS.md",
        "PROJECT.md",
        "QUICKSTART.md",
        "CLAUDE.md",
        ".mcp.json",
        "mcp.json"
    };

    // Arquivos de templates aposentados: removidos na atualização de qualquer
    // projeto que já os tenha.
    private static readonly HashSet<string> ObsoleteFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "AGENT.md"
    };

    private readonly string _templatesPath;

    public TemplateService()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Templates ship beside the executable, so the path depends on the install folder, not the
        // working directory.
        _templatesPath = Path.Combine(baseDir, "Assets", "Templates");
    }

    /// <summary>
    /// Copia os arquivos de template para a raiz do projeto.
    /// - Substitui tokens: __PROJECT_ID__, __API_URL__, __AGENT_CLIENT_ID__, __AGENT_CLIENT_SECRET__
    /// - Arquivos com tokens são sempre sincronizados com o template
    /// - Os demais nunca sobrescrevem arquivos existentes com conteúdo
    /// </summary>
    public async Task<TemplateResult> ApplyAsync(
        string projectRootPath,
        string apiUrl,
        string clientId,
        string clientSecret,
        Guid projectId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(projectRootPath) || !Directory.Exists(projectRootPath))
        {
            return TemplateResult.Fail("Caminho do projeto não encontrado.");
        }

        if (!Directory.Exists(_templatesPath))
        {
            return TemplateResult.Fail("Pasta de templates não encontrada.");
        }

        var updated = new List<string>();
        var skipped = new List<string>();
        var removed = new List<string>();

        // Remove arquivos de templates aposentados (se ainda existirem).
        foreach (var obsoleteFile in ObsoleteFiles)
        {
            // Cancellation here can leave some obsolete files deleted and others not; nothing is
            // rolled back.
            ct.ThrowIfCancellationRequested();
            var obsoletePath = Path.Combine(projectRootPath, obsoleteFile);
            if (File.Exists(obsoletePath))
            {
                File.Delete(obsoletePath);
                removed.Add(obsoleteFile);
            }
        }

        foreach (var sourcePath in Directory.EnumerateFiles(_templatesPath, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();

            // Subfolders under the templates folder are mirrored under the project root, e.g.
            // "x/AGENTS.md" lands at "<root>/x/AGENTS.md".
            var relativePath = Path.GetRelativePath(_templatesPath, sourcePath);
            var destPath = Path.Combine(projectRootPath, relativePath);
            var fileName = Path.GetFileName(sourcePath);

            // Garante que o diretório de destino existe
            var destDir = Path.GetDirectoryName(destPath)!;
            Directory.CreateDirectory(destDir);

            string content = await File.ReadAllTextAsync(sourcePath, ct);
            var templateContent = content;

            // Matching is by bare file name, so a nested copy of a listed name is also reconciled.
            if (AlwaysReconciled.Contains(fileName))
            {
                var expectedContent = ApplyTokens(templateContent, apiUrl, clientId, clientSecret, projectId);

                // A missing file reads as null, which never equals the expected text, so it is
                // always written.
                var existingContent = File.Exists(destPath)
                    ? await File.ReadAllTextAsync(destPath, ct)
                    : null;

                // .mcp.json/mcp.json carregam o client secret do agente e
                // não devem ser versionados — entram no .gitignore, mesmo quando já
                // estão iguais ao template.
                if (fileName.Equals(".mcp.json", StringComparison.OrdinalIgnoreCase)
                    || fileName.Equals("mcp.json", StringComparison.OrdinalIgnoreCase))
                {
                    // Git expects forward slashes, so Windows separators are converted before the
                    // entry is written.
                    await EnsureGitIgnoreEntryAsync(projectRootPath, relativePath.Replace('\\', '/'), ct);
                }

                // Sincroniza com o template (corrige drift, inclusive placeholders
                // de outro ambiente deixados por uma versão anterior).
                if (existingContent == expectedContent)
                {
                    skipped.Add(relativePath);
                    continue;
                }

                await File.WriteAllTextAsync(destPath, expectedContent, ct);
                updated.Add(relativePath);

                continue;
            }

            // Não sobrescrever templates "neutros" (só criar se ainda não existirem)
            if (File.Exists(destPath))
            {
                var existing = await File.ReadAllTextAsync(destPath, ct);
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    skipped.Add(relativePath);
                    continue;
                }
            }

            await File.WriteAllTextAsync(destPath, templateContent, ct);
            updated.Add(relativePath);
        }

        return TemplateResult.Ok(updated, skipped, removed);
    }

    private static string ApplyTokens(
        string content,
        string apiUrl,
        string clientId,
        string clientSecret,
        Guid projectId)
    {
        // Replacement is literal and ordinal; a value containing a later token name would itself
        // be replaced.
        return content
            .Replace("__API_URL__", apiUrl)
            .Replace("__AGENT_CLIENT_ID__", clientId)
            .Replace("__AGENT_CLIENT_SECRET__", clientSecret)
            .Replace("__PROJECT_ID__", projectId.ToString());
    }

    private static async Task EnsureGitIgnoreEntryAsync(string projectRootPath, string entry, CancellationToken ct)
    {
        var gitignorePath = Path.Combine(projectRootPath, ".gitignore");
        var lines = File.Exists(gitignorePath)
            ? await File.ReadAllLinesAsync(gitignorePath, ct)
            : Array.Empty<string>();

        // Comparison is exact after trimming, so "/.mcp.json" or a glob covering the file does not
        // count as present.
        if (lines.Any(l => l.Trim() == entry))
        {
            return;
        }

        await using var writer = new StreamWriter(gitignorePath, append: true);
        // Adds a separator line when the last line read is non-empty, so the entry starts on its
        // own line.
        if (lines.Length > 0 && !string.IsNullOrEmpty(lines[^1]))
        {
            await writer.WriteLineAsync();
        }
        await writer.WriteLineAsync(entry);
    }
}

/// <summary>
/// Outcome of ApplyAsync; lists are filled only on success and hold paths relative to the project
/// root.
/// </summary>
public sealed class TemplateResult
{
    public bool Success { get; private init; }
    public string? Error { get; private init; }
    public IReadOnlyList<string> Updated { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> Skipped { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> Removed { get; private init; } = Array.Empty<string>();

    public static TemplateResult Ok(List<string> updated, List<string> skipped, List<string> removed) =>
        new() { Success = true, Updated = updated, Skipped = skipped, Removed = removed };

    public static TemplateResult Fail(string error) => new() { Success = false, Error = error };
}
