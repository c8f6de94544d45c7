/*
 * Keeps a project's local context file in step with the server, either on demand or from a
 * background loop started by StartAsync and ended by StopAsync. Each pass loads settings, lists
 * projects from the API and picks the one flagged current, then fetches its snapshot. It then
 * writes the context Markdown, rotates doc-sync.md and reports the project's last commit hash
 * back. LastRunAt, LastError and LastStatus are plain properties overwritten by each pass, so
 * readers see only the latest attempt.
 */
using ProjectFlow.Agent.Models;

namespace ProjectFlow.Agent.Services;

public sealed class BackgroundSyncService
{
    private readonly AgentSettingsService _settingsService;
    private readonly ProjectFlowApiClient _apiClient;
    private readonly ContextFileWriter _fileWriter;
    private readonly DocSyncRotationService _docSyncRotationService;
    private CancellationTokenSource? _cts;
    private Task? _backgroundTask;

    public DateTimeOffset? LastRunAt { get; private set; }
    public string? LastError { get; private set; }
    public string LastStatus { get; private set; } = "Aguardando";

    public BackgroundSyncService(
        AgentSettingsService settingsService,
        ProjectFlowApiClient apiClient,
        ContextFileWriter fileWriter,
        DocSyncRotationService docSyncRotationService)
    {
        _settingsService = settingsService;
        _apiClient = apiClient;
        _fileWriter = fileWriter;
        _docSyncRotationService = docSyncRotationService;
    }

    public Task StartAsync()
    {
        // A second call while a loop exists does nothing; StopAsync clears the task so the loop
        // can be started again.
        if (_backgroundTask is not null)
        {
            return Task.CompletedTask;
        }

        _cts = new CancellationTokenSource();
        _backgroundTask = Task.Run(() => RunAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_cts is null)
        {
            return;
        }

        // The loop either breaks out normally or, when cancelled during Task.Delay, ends as a
        // cancelled task whose OperationCanceledException is swallowed below.
        await _cts.CancelAsync();

        try
        {
            if (_backgroundTask is not null)
            {
                await _backgroundTask;
            }
        }
        catch (OperationCanceledException)
        {
        }

        _cts.Dispose();
        _cts = null;
        _backgroundTask = null;
    }

    public async Task SyncCurrentProjectAsync(CancellationToken ct = default)
    {
        var settings = await _settingsService.LoadAsync(ct);
        var projects = await _apiClient.ListAgentProjectsAsync(settings.ApiUrl, ct);
        var currentProject = projects.FirstOrDefault(p => p.IsCurrent);

        if (currentProject is null)
        {
            LastStatus = "Nenhum projeto ativo.";
            return;
        }

        await SyncProjectAsync(currentProject, ct);
    }

    public async Task SyncProjectAsync(LocalProject project, CancellationToken ct = default)
    {
        try
        {
            // The run time is stamped before any work, so it records attempts, including failed
            // ones.
            LastRunAt = DateTimeOffset.Now;
            LastError = null;
            LastStatus = "Buscando snapshot...";

            var settings = await _settingsService.LoadAsync(ct);
            var apiUrl = settings.ApiUrl;

            var snapshot = await _apiClient.GetSnapshotAsync(apiUrl, project.ProjectId, ct);
            if (snapshot is null)
            {
                LastStatus = "API não retornou snapshot.";
                return;
            }

            // When the folder is missing the list is empty, but WriteAsync then throws
            // DirectoryNotFoundException, which ends up in LastError.
            var documentPaths = Directory.Exists(project.LocalPath)
                ? GitWatcherService.ListDocumentPaths(project.LocalPath)
                : [];

            LastStatus = "Gravando arquivo de contexto...";
            await _fileWriter.WriteAsync(project, snapshot, documentPaths, ct);

            // Best-effort: doc-sync.md rotation must never block the main snapshot flow.
            if (Directory.Exists(project.LocalPath))
            {
                try
                {
                    await _docSyncRotationService.RotateIfNeededAsync(project.LocalPath, ct);
                }
                catch
                {
                }
            }

            // Reached only after the context file was written; any earlier exception skips
            // reporting the commit.
            await _apiClient.SetAgentProjectLastCommitAsync(apiUrl, project.ProjectId, project.LastCommitHash, ct);

            LastStatus = $"Sincronizado em {DateTime.Now:HH:mm:ss}.";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            LastStatus = "Erro ao sincronizar.";
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A failed cycle is recorded and retried after a minute instead of ending the loop.
            var interval = TimeSpan.FromMinutes(1);
            try
            {
                var settings = await _settingsService.LoadAsync(ct);
                // Values below 1 are raised to one minute; e.g. 0 gives 1 minute and 15 gives 15.
                interval = TimeSpan.FromMinutes(Math.Max(1, settings.SyncIntervalMinutes));
                await SyncCurrentProjectAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LastStatus = "Erro ao sincronizar.";
            }

            await Task.Delay(interval, ct);
        }
    }
}
