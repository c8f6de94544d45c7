/*
 * Watches the active project's local git repository and sends detected code changes to the API as
 * context entries. A background loop started by StartAsync polls once a minute and runs until
 * StopAsync cancels it. SyncNowAsync and SyncProjectAsync trigger the same pass on demand, and
 * every path ends in CheckAndUpdateContextAsync. That method runs git on a worker thread, parses
 * the working-tree diff and the committed diff, and skips content whose hash matches the last
 * accepted send for that project. It records the new HEAD with the API only after the entries are
 * accepted, and LastRunAt, LastStatus and LastError expose the latest outcome.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Models.Context;
using ContextEntry = ProjectFlow.Agent.Models.Context.ContextEntry;

namespace ProjectFlow.Agent.Services;

public sealed class GitWatcherService
{
    // Último hash do diff por projeto para evitar duplicação (em memória, por sessão).
    private readonly ConcurrentDictionary<Guid, string> _lastDiffHashByProject = new();
    private readonly AgentSettingsService _settingsService;
    private readonly ProjectFlowApiClient _apiClient;
    /// <summary>
    /// Both stay non-null while the loop is running, and StartAsync checks _backgroundTask so a
    /// second call does not start another loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _backgroundTask;

    public DateTimeOffset? LastRunAt { get; private set; }
    public string LastStatus { get; private set; } = "Aguardando";
    public string? LastError { get; private set; }
    public GitWatcherService(AgentSettingsService settingsService, ProjectFlowApiClient apiClient)
    {
        _settingsService = settingsService;
        _apiClient = apiClient;
    }

    public Task StartAsync()
    {
        if (_backgroundTask is not null)
            return Task.CompletedTask;

        _cts = new CancellationTokenSource();
        _backgroundTask = Task.Run(() => RunAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_cts is null)
            return;

        // Cancel first, then await the loop so it has exited before the token source is disposed.
        // A cancelled Task.Delay outside RunAsync's try ends the task with
        // OperationCanceledException, which is swallowed here.
        await _cts.CancelAsync();
        try
        {
            if (_backgroundTask is not null)
                await _backgroundTask;
        }
        catch (OperationCanceledException)
        {
        }

        // Clearing both fields lets a later StartAsync begin a fresh loop.
        _cts.Dispose();
        _cts = null;
        _backgroundTask = null;
    }

    /// <summary>
    /// Sincroniza o projeto ATIVO agora (git -&gt; API), sem depender da lista local intermediária.
    /// </summary>
    public async Task SyncNowAsync(CancellationToken ct = default)
    {
        var settings = await _settingsService.LoadAsync(ct);
        // The project list is fetched from the API on every call, and only the first project
        // flagged IsCurrent is synced.
        var current = (await _apiClient.ListAgentProjectsAsync(settings.ApiUrl, ct)).FirstOrDefault(p => p.IsCurrent);
        if (current is null)
        {
            LastStatus = "Nenhum projeto ativo.";
            return;
        }
        await SyncProjectAsync(current, ct);
    }

    // Detecta alterações de código (diff de git) no repositório local e envia os blocos
    // resultantes à API. Pode ser disparado manualmente (SyncNowAsync) além da varredura
    // periódica em background.
    public async Task SyncProjectAsync(LocalProject project, CancellationToken ct = default)
    {
        // A missing or blank path is reported through LastStatus instead of throwing.
        if (string.IsNullOrWhiteSpace(project.LocalPath) || !Directory.Exists(project.LocalPath))
        {
            LastStatus = $"[{project.Name}] caminho local não encontrado.";
            return;
        }

        await CheckAndUpdateContextAsync(project, ct);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var interval = TimeSpan.FromMinutes(1);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // LastError is reset on every pass, so it describes only the latest iteration.
                LastRunAt = DateTimeOffset.Now;
                LastError = null;

                var settings = await _settingsService.LoadAsync(ct);
                // Varredura automática: só o projeto ATIVO (um por máquina), seguindo a escolha do
                // usuário — sem criar projeto nenhum aqui.
                var projects = await _apiClient.ListAgentProjectsAsync(settings.ApiUrl, ct);
                var current = projects.FirstOrDefault(p => p.IsCurrent);
                if (current is null || string.IsNullOrWhiteSpace(current.LocalPath) || !Directory.Exists(current.LocalPath))
                {
                    LastStatus = "Nenhum projeto ativo.";
                    // This branch waits here and then uses continue to skip the trailing delay, so
                    // the wait is one minute on either path.
                    await Task.Delay(TimeSpan.FromMinutes(1), ct);
                    continue;
                }

                await CheckAndUpdateContextAsync(current, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is recorded, and the loop carries on after the normal delay.
                LastError = ex.Message;
                LastStatus = $"Erro: {ex.Message}";
            }

            // This delay sits outside the try, so cancellation here propagates out of RunAsync.
            await Task.Delay(interval, ct);
        }
    }

    private async Task CheckAndUpdateContextAsync(LocalProject project, CancellationToken ct)
    {
        // These locals are filled inside the Task.Run lambda and read afterwards. If they stay
        // null, there is nothing new to send.
        string? hash = null;
        List<ContextEntry>? incoming = null;
        string? currentHead = null;

        await Task.Run(() =>
        {
            // Diffing against HEAD covers both staged and unstaged edits. RunGit returns an empty
            // string on failure, so an unreadable repository counts as having no changes.
            var workingTree = RunGit(project.LocalPath, $"diff HEAD -- {TrackedFileTypes.ContentPathspec}");
            currentHead = RunGit(project.LocalPath, "rev-parse HEAD").Trim();

            var entries = new List<ContextEntry>();
            if (!string.IsNullOrWhiteSpace(workingTree))
                entries.AddRange(DiffParser.Parse(workingTree, project.LocalPath));

            // HEAD avançou desde o último commit visto → diff entre ambos.
            if (!string.IsNullOrWhiteSpace(project.LastCommitHash)
                && IsCommitHash(project.LastCommitHash)
                && !string.IsNullOrWhiteSpace(currentHead)
                && !string.Equals(project.LastCommitHash, currentHead, StringComparison.Ordinal))
            {
                // This runs only when the stored commit is a hex string of 4 to 64 characters that
                // differs from HEAD. It adds the changes from commits made since the last accepted
                // sync.
                var committed = RunGit(
                    project.LocalPath,
                    $"diff {project.LastCommitHash}..{currentHead} -- {TrackedFileTypes.ContentPathspec}");
                if (!string.IsNullOrWhiteSpace(committed))
                    entries.AddRange(DiffParser.Parse(committed, project.LocalPath));
            }

            if (entries.Count == 0)
                return;

            // The hash covers only the working-tree diff and HEAD, joined with "\0". For example,
            // if a new commit lands while the uncommitted edits stay the same, HEAD changes, so
            // the hash changes and the entries are sent again.
            var contentHash = ComputeHash(workingTree + "\0" + currentHead);
            if (_lastDiffHashByProject.TryGetValue(project.ProjectId, out var lastHash) && lastHash == contentHash)
                return;

            hash = contentHash;
            incoming = entries;
        }, ct);

        if (hash is null || incoming is null)
            return;

        var settings = await _settingsService.LoadAsync(ct);
        var send = await _apiClient.ApplyContextEntriesAsync(settings.ApiUrl, project.ProjectId, incoming, ct);

        if (!send.Success)
        {
            LastStatus = $"[{project.Name}] falha ao enviar contexto para a API: {send.Error}";
            return;
        }

        // The hash is stored only after the API accepts the entries, so a failed send is retried
        // with the same content on the next pass.
        _lastDiffHashByProject[project.ProjectId] = hash;

        // Só sincroniza o commit com a API DEPOIS que o contexto foi aceito.
        if (!string.IsNullOrWhiteSpace(currentHead) && !string.Equals(currentHead, project.LastCommitHash, StringComparison.Ordinal))
            await _apiClient.SetAgentProjectLastCommitAsync(settings.ApiUrl, project.ProjectId, currentHead, ct);

        LastStatus = $"[{project.Name}] contexto atualizado na API ({incoming!.Count} bloco(s)).";
    }

    /// <summary>
    /// For example, "a1b2c3d" passes, while "HEAD~1" fails because it has non-hex characters, and
    /// "abc" fails because it is shorter than 4.
    /// </summary>
    private static bool IsCommitHash(string value) =>
        value.Length is >= 4 and <= 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Produces uppercase hex of the SHA-256 over the UTF-8 bytes, and is used only to compare with
    /// the previous send.
    /// </summary>
    private static string ComputeHash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Lista os documentos (*.md/*.txt) TRACKEADOS no repo local (git ls-files).
    /// </summary>
    public static List<string> ListDocumentPaths(string workingDir)
    {
        // Builds one glob per extension, so ".md" becomes "*.md", and joins them with spaces.
        var pathspec = string.Join(' ', TrackedFileTypes.DocumentExtensions.Select(e => $"*{e}"));
        var output = RunGit(workingDir, $"ls-files -- {pathspec}");
        // Trimming each line also strips a trailing '\r', and blank lines are dropped.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Returns only stdout; any start failure or exception yields an empty string, which callers
    /// treat as "no changes". Stderr is drained in the background and discarded, so a long stream
    /// of warnings cannot fill its pipe and stall git. Paths are printed unquoted, accents included.
    /// </summary>
    public static string RunGit(string workingDir, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo("git", $"-c core.quotepath=false {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            if (!string.IsNullOrWhiteSpace(workingDir))
                psi.WorkingDirectory = workingDir;

            using var process = Process.Start(psi);
            if (process is null)
                return string.Empty;

            process.BeginErrorReadLine();
            // Stdout is read to the end before WaitForExit so git never blocks on a full output
            // pipe. The output is returned whatever the exit code is.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
        catch
        {
            return string.Empty;
        }
    }
}
