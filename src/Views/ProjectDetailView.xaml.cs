/*
 * A WPF user control that shows one local project's details and runs the per-project actions:
 * opening the folder in VS Code with a chosen profile, marking the project active on the server,
 * refreshing its context, applying the standard docs, scanning and uploading code context in
 * batches, pruning orphaned context, and removing or purging the project. The constructor stores
 * the injected services and host callbacks and then starts binding. Each handler loads the
 * settings again to get the API URL before it calls the API. Busy state goes through the host's
 * callback. When a project becomes active, the view re-binds and refreshes the shell label;
 * removal and purge refresh the label and then navigate back.
 */
using System.Windows;
using System.Windows.Controls;
using ProjectFlow.Agent.Components;
using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Models.Context;
using ContextEntry = ProjectFlow.Agent.Models.Context.ContextEntry;
using ProjectFlow.Agent.Services;

namespace ProjectFlow.Agent.Views;

public partial class ProjectDetailView : UserControl
{
    /// <summary>
    /// The project object whose fields are shown; the activation handlers set IsCurrent on this
    /// same instance before re-binding.
    /// </summary>
    private readonly LocalProject _project;
    private readonly AgentSettingsService _settingsService;
    private readonly TemplateService _templateService;
    private readonly ProjectFlowApiClient _apiClient;
    private readonly GitWatcherService _gitWatcherService;
    private readonly BackgroundSyncService _backgroundSyncService;
    /// <summary>
    /// Host-supplied navigation and shell callbacks, so this view never builds or replaces other
    /// views itself.
    /// </summary>
    private readonly Action _navigateBack;
    private readonly Action<LocalProject> _navigateToForm;
    private readonly Action _refreshShellProjectLabel;
    /// <summary>
    /// Receives (busy, message) and is called only through SetBusy, so every busy indicator in this
    /// view goes to the host shell.
    /// </summary>
    private readonly Action<bool, string> _setGlobalBusy;

    public ProjectDetailView(
        LocalProject project,
        AgentSettingsService settingsService,
        TemplateService templateService,
        Action navigateBack,
        Action<LocalProject> navigateToForm,
        Action refreshShellProjectLabel,
        ProjectFlowApiClient apiClient,
        GitWatcherService gitWatcherService,
        BackgroundSyncService backgroundSyncService,
        Action<bool, string> setGlobalBusy)
    {
        InitializeComponent();
        _project = project;
        _settingsService = settingsService;
        _templateService = templateService;
        _apiClient = apiClient;
        _gitWatcherService = gitWatcherService;
        _backgroundSyncService = backgroundSyncService;
        _navigateBack = navigateBack;
        _navigateToForm = navigateToForm;
        _refreshShellProjectLabel = refreshShellProjectLabel;
        _setGlobalBusy = setGlobalBusy;
        // Runs last because BindProjectAsync reads _settingsService, which must already be
        // assigned.
        BindProject();
    }

    /// <summary>
    /// The task is discarded, so the constructor returns once the synchronous text fields are set,
    /// and ApiUrlText fills in only when LoadAsync completes.
    /// </summary>
    private void BindProject() => _ = BindProjectAsync();

    private async Task BindProjectAsync()
    {
        ProjectNameText.Text = _project.Name;
        ProjectKeyText.Text = _project.ProjectKey;
        LocalPathText.Text = string.IsNullOrWhiteSpace(_project.LocalPath) ? "Não definido" : _project.LocalPath;

        // The status is set to "Sincronizado" in green on every bind, whatever the project's
        // actual sync state.
        SyncStatusText.Text = "Sincronizado";
        SyncStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80)); // #4CAF50

        // Uses a day-first pattern with seconds; a null LastSyncAt shows "Nunca".
        LastSyncText.Text = _project.LastSyncAt?.ToString("dd/MM/yyyy HH:mm:ss") ?? "Nunca";
        LastCommitText.Text = string.IsNullOrWhiteSpace(_project.LastCommitHash) ? "Nenhum" : _project.LastCommitHash;

        // Badge, button enabled state and button caption all come from IsCurrent, so calling
        // BindProject again after IsCurrent changes refreshes all three.
        ActiveBadge.Visibility = _project.IsCurrent ? Visibility.Visible : Visibility.Collapsed;
        MarkActiveButton.IsEnabled = !_project.IsCurrent;
        MarkActiveButton.Content = _project.IsCurrent ? "Já é o projeto ativo" : "Marcar como projeto ativo";

        var settings = await _settingsService.LoadAsync();
        ApiUrlText.Text = settings.ApiUrl;
    }

    private void SetBusy(bool busy, string message = "Processando...") => _setGlobalBusy(busy, message);

    private void BackButton_Click(object sender, RoutedEventArgs e) => _navigateBack();

    private void EditButton_Click(object sender, RoutedEventArgs e) => _navigateToForm(_project);

    private async void OpenVsCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_project.LocalPath))
        {
            DevToolsMessageBox.Warning(Window.GetWindow(this), "O projeto não tem caminho definido.", "Abrir no VS Code");
            return;
        }

        // VS Code por projeto: mostra os perfis existentes (lidos do próprio
        // VS Code) pra escolher — ou "Default" pro perfil padrão — em vez de
        // depender de a pessoa lembrar o nome exato de cabeça.
        var profiles = LoadVsCodeProfiles();
        // LoadVsCodeProfiles always returns at least "Default", so the picker is always shown;
        // cancelling it gives null, and VS Code then opens with no --profile flag.
        var chosenProfile = profiles.Count > 0 ? PickProfile(profiles) : null;

        // Lets the catch block tell a failed launch apart from a failure in the later settings or
        // API step.
        var launched = false;
        try
        {
            // `--profile` precisa vir ANTES do caminho da pasta: com o caminho primeiro,
            // o VS Code trata o `--profile <nome>` que o segue como um caminho/arquivo a
            // abrir em vez de flag — por isso aparecia uma janela "--profile" em branco e
            // o perfil não era aplicado.
            var profileArg = chosenProfile is not null ? $"--profile \"{chosenProfile}\" " : "";
            // Example: profile Work and path C:\src\app produce --profile "Work" "C:\src\app";
            // both values are wrapped in quotes so spaces stay inside one argument.
            var arguments = $"{profileArg}\"{_project.LocalPath}\"";
            // Shell execution lets the "code" command be resolved by the system; if it cannot be
            // started, Process.Start throws and launched stays false.
            var startInfo = new System.Diagnostics.ProcessStartInfo("code", arguments)
            {
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(startInfo);
            launched = true;

            // Opening the editor also makes this the active project on the server, using the same
            // call as MarkActiveButton_Click.
            var settings = await _settingsService.LoadAsync();
            var result = await _apiClient.SetCurrentAgentProjectAsync(settings.ApiUrl, _project.ProjectId);
            // On a rejected request the editor stays open and only the warning is shown; local
            // state is left unchanged.
            if (!result.Success)
            {
                DevToolsMessageBox.Warning(Window.GetWindow(this), result.Error ?? "Não foi possível marcar este projeto como ativo.", "Abrir no VS Code");
                return;
            }

            // The local flag is updated only after the server accepts the change, and BindProject
            // then re-renders the badge and the button state from it.
            _project.IsCurrent = true;
            BindProject();
            _refreshShellProjectLabel();
        }
        catch
        {
            // The catch covers exceptions from the launch and from the settings or API calls, and
            // picks its message from launched.
            DevToolsMessageBox.Warning(Window.GetWindow(this),
                launched
                    ? "O VS Code abriu, mas não foi possível marcar este projeto como ativo."
                    : "Não foi possível abrir o VS Code. Verifique se ele está instalado e no PATH.",
                "Abrir no VS Code");
        }
    }

    /// <summary>
    /// The same server-then-local activation as the second half of OpenVsCodeButton_Click, without
    /// opening the editor and without a catch block.
    /// </summary>
    private async void MarkActiveButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = await _settingsService.LoadAsync();
        var result = await _apiClient.SetCurrentAgentProjectAsync(settings.ApiUrl, _project.ProjectId);

        if (!result.Success)
        {
            DevToolsMessageBox.Warning(Window.GetWindow(this), result.Error ?? "Não foi possível marcar este projeto como ativo.", "Marcar como projeto ativo");
            return;
        }
        _project.IsCurrent = true;
        BindProject();
        _refreshShellProjectLabel();
    }

    private async void RefreshContextButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_project.LocalPath))
        {
            DevToolsMessageBox.Warning(Window.GetWindow(this), "O projeto não tem caminho definido.", "Atualizar contexto");
            return;
        }

        // The finally below clears the busy state even if either sync throws, and the exception
        // then leaves the handler.
        SetBusy(true, "Atualizando contexto...");
        try
        {
            // Mesmo caminho da sincronização normal, na hora, pra esse projeto só.
            await _gitWatcherService.SyncProjectAsync(_project);
            // The status check below reads only _backgroundSyncService, so it reflects this second
            // call.
            await _backgroundSyncService.SyncProjectAsync(_project);
        }
        finally
        {
            SetBusy(false);
        }

        // O snapshot só conta como atualizado quando a sincronização registrou sucesso.
        if (!_backgroundSyncService.LastStatus.StartsWith("Sincronizado", StringComparison.Ordinal))
        {
            // Prefers LastError and falls back to the status text itself.
            DevToolsMessageBox.Warning(Window.GetWindow(this),
                _backgroundSyncService.LastError ?? _backgroundSyncService.LastStatus, "Atualizar contexto");
            return;
        }

        DevToolsMessageBox.Info(Window.GetWindow(this),
            $"Contexto de \"{_project.Name}\" atualizado.", "Atualizar contexto");
    }

    private string? PickProfile(List<string> profiles)
    {
        // Passes the owning window with the null-forgiving operator as the dialog owner.
        var dialog = new VsCodeProfilePickerDialog(Window.GetWindow(this)!, profiles);
        // ShowDialog returns a nullable bool; only true returns the selection, and closing or
        // cancelling gives null.
        return dialog.ShowDialog() == true ? dialog.SelectedProfile : null;
    }

    /// <summary>
    /// Builds the profile list from the VS Code user data folder, with "Default" first and the
    /// others in directory order.
    /// </summary>
    private static List<string> LoadVsCodeProfiles()
    {
        // "Default" sempre disponível como primeira opção, pra isso não depender
        // de a pessoa lembrar que o VS Code chama o perfil padrão assim.
        var names = new List<string> { "Default" };

        try
        {
            // Resolves to Code\User\profiles under the roaming application data folder.
            var profilesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Code", "User", "profiles");
            // With no profiles folder the list holds only "Default".
            if (!Directory.Exists(profilesDir))
            {
                return names;
            }

            foreach (var dir in Directory.GetDirectories(profilesDir))
            {
                var profileJson = Path.Combine(dir, "profile.json");
                if (!File.Exists(profileJson))
                {
                    continue;
                }
                // The using disposes each parsed document before the next directory is read.
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(profileJson));
                if (doc.RootElement.TryGetProperty("name", out var nameProp))
                {
                    // GetString throws if "name" is not a JSON string or null; the outer catch
                    // then ends the loop.
                    var n = nameProp.GetString();
                    if (!string.IsNullOrWhiteSpace(n))
                    {
                        // Names are not de-duplicated, so a profile named "Default" would appear
                        // twice.
                        names.Add(n);
                    }
                }
            }
        }
        catch
        {
            // leitura de perfil é melhor-esforço — se falhar, fica só com os
            // perfis lidos até aqui e o resto do fluxo continua normal.
        }

        return names;
    }

    private async void UpdateDocsButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_project.LocalPath))
        {
            DevToolsMessageBox.Warning(Window.GetWindow(this), "O projeto não tem caminho definido.", "Atualizar docs");
            return;
        }

        var settings = await _settingsService.LoadAsync();
        // Passes the stored client id and secret with the project id; no busy indicator is shown
        // during this call.
        var result = await _templateService.ApplyAsync(_project.LocalPath, settings.ApiUrl, settings.ClientId, settings.ClientSecret, _project.ProjectId);

        if (!result.Success)
        {
            DevToolsMessageBox.Warning(Window.GetWindow(this), result.Error ?? "Erro desconhecido.", "Docs padrão");
            return;
        }

        // Example: 3 updated, 0 skipped and 1 removed gives "Atualizados: 3" plus a "Removidos
        // (obsoletos): 1" line; zero counts for skipped and removed are left out.
        var msg = $"Atualizados: {result.Updated.Count}";
        if (result.Skipped.Count > 0)
        {
            msg += $"\nSem mudanças: {result.Skipped.Count}";
        }
        if (result.Removed.Count > 0)
        {
            msg += $"\nRemovidos (obsoletos): {result.Removed.Count}";
        }

        DevToolsMessageBox.Info(Window.GetWindow(this), msg, "Docs padrão");
    }

    private async void ScanProjectButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_project.LocalPath))
        {
            DevToolsMessageBox.Warning(Window.GetWindow(this), "O projeto não tem caminho definido.", "Escanear projeto");
            return;
        }

        SetBusy(true, "Escaneando projeto...");
        // Assigned inside the try; if the background work throws, the finally clears busy and the
        // exception leaves the handler.
        List<ContextEntry> entries;
        try
        {
            // Git and file reading run on a worker thread so the UI stays responsive while busy is
            // shown.
            entries = await Task.Run(() =>
            {
                // Splitting on '\n' and trimming removes any trailing '\r'; only tracked files
                // with a content extension are kept, except docs/project/current-state.md.
                var files = GitWatcherService.RunGit(_project.LocalPath, "ls-files")
                    .Split('\n')
                    .Select(f => f.Trim())
                    .Where(f => TrackedFileTypes.ContentExtensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    .Where(f => !f.Equals("docs/project/current-state.md", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var results = new List<ContextEntry>();
                foreach (var relativePath in files)
                {
                    // One file can yield several entries, so entries.Count can be larger than
                    // files.Count.
                    results.AddRange(ProjectScanner.ScanFile(relativePath, _project.LocalPath));
                }

                return results;
            });
        }
        finally
        {
            SetBusy(false);
        }

        // With nothing found, no settings are loaded and no API call is made.
        if (entries.Count == 0)
        {
            DevToolsMessageBox.Info(Window.GetWindow(this), "Nenhuma classe encontrada para importar.", "Escanear projeto");
            return;
        }

        var settings = await _settingsService.LoadAsync();

        // a API limita o tamanho do lote a 200 entradas por requisição — sem
        // dividir, projetos com mais de 200 classes retornavam erro
        // "ContextEntries cannot have more than 200 items" e nada era importado.
        const int batchSize = 200;
        // Ceiling division: 450 entries give (450 + 199) / 200 = 3 batches of 200, 200 and 50;
        // exactly 200 entries give 1.
        var batches = (entries.Count + batchSize - 1) / batchSize;
        var allOk = true;
        string? lastError = null;

        SetBusy(true, $"Enviando contexto (0/{batches})...");
        try
        {
            // Stops at the first rejected batch; batches sent before it are not undone here.
            for (var i = 0; i < batches; i++)
            {
                SetBusy(true, $"Enviando contexto ({i + 1}/{batches})...");

                // Skip and Take on the same ordered list make the batches consecutive and
                // non-overlapping.
                var batch = entries.Skip(i * batchSize).Take(batchSize).ToList();
                var result = await _apiClient.ApplyContextEntriesAsync(settings.ApiUrl, _project.ProjectId, batch);
                if (!result.Success)
                {
                    allOk = false;
                    lastError = result.Error;
                    break;
                }
            }
        }
        finally
        {
            SetBusy(false);
        }

        // An info box is shown in both cases; on failure it carries the last error.
        DevToolsMessageBox.Info(Window.GetWindow(this),
            allOk
                ? $"Contexto importado: {entries.Count} bloco(s).\n\nAbra essa pasta na sua IA (Claude Code, Cursor, etc.) e peça pra ela descrever o projeto — ela já vai usar esse contexto automaticamente, sem você precisar explicar nada."
                : (lastError ?? "Não foi possível importar o contexto."),
            "Escanear projeto");
    }

    private async void PruneContextButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_project.LocalPath))
        {
            DevToolsMessageBox.Warning(Window.GetWindow(this), "O projeto não tem caminho definido.", "Limpar contexto órfão");
            return;
        }

        SetBusy(true, "Limpando contexto órfão...");
        List<string> files;
        try
        {
            // arquivos atualmente no repositório (rastreados pelo Git) — qualquer
            // contexto salvo no banco fora dessa lista perdeu o arquivo de origem
            // e pode ser removido com segurança.
            files = await Task.Run(() => GitWatcherService.RunGit(_project.LocalPath, "ls-files")
                .Split('\n')
                .Select(f => f.Trim())
                .Where(f => f.Length > 0)
                .ToList());
        }
        finally
        {
            // The finally clears busy even if git fails, and any exception then leaves the
            // handler.
            SetBusy(false);
        }

        // Uma lista vazia (pasta fora de um repositório, git ausente) faria o servidor apagar todo o
        // contexto do projeto.
        if (files.Count == 0)
        {
            DevToolsMessageBox.Warning(Window.GetWindow(this), "Nenhum arquivo rastreado pelo Git foi encontrado na pasta do projeto; nada foi removido.", "Limpar contexto órfão");
            return;
        }

        var settings = await _settingsService.LoadAsync();
        // The whole file list goes in a single request, without the batching used for the scan
        // upload.
        var result = await _apiClient.PruneContextEntriesAsync(settings.ApiUrl, _project.ProjectId, files);

        DevToolsMessageBox.Info(Window.GetWindow(this),
            result.Success
                ? "Contexto de arquivos que não existem mais no repositório foi removido."
                : (result.Error ?? "Não foi possível limpar o contexto."),
            "Limpar contexto órfão");
    }

    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // Only an explicit Yes continues; any other result ends the handler with no API call.
        var confirm = DevToolsMessageBox.Confirm(Window.GetWindow(this), $"Deseja remover o projeto \"{_project.Name}\"?", "Remover projeto");
        if (confirm != DevToolsMessageBoxResult.Yes)
        {
            return;
        }

        var settings = await _settingsService.LoadAsync();
        var result = await _apiClient.RemoveAgentProjectAsync(settings.ApiUrl, _project.ProjectId);

        if (!result.Success)
        {
            DevToolsMessageBox.Warning(Window.GetWindow(this), result.Error ?? "Não foi possível remover o projeto.", "Aviso");
            return;
        }

        // Nothing local is changed here; the shell label is refreshed and the view leaves after
        // the server accepts the removal.
        _refreshShellProjectLabel();
        _navigateBack();
    }

    private async void PurgeButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the overload with custom button captions so the destructive action is named on its
        // button.
        var confirm = DevToolsMessageBox.Confirm(
            Window.GetWindow(this),
            $"Isso vai apagar DEFINITIVAMENTE e sem volta os dados de \"{_project.Name}\" no banco:\n\n• O cadastro do projeto na API (nome, chave, descrição)\n• Todas as entradas de contexto registradas manualmente\n• Todo o contexto de código capturado (classes/diffs escaneados)\n• O vínculo deste agente com o projeto\n\nDiferente de \"Excluir\", que só desfaz o vínculo local, esta ação remove tudo do banco de dados e não pode ser desfeita.\n\nDeseja continuar?",
            "Excluir definitivamente", "Cancelar", "Excluir definitivamente");
        if (confirm != DevToolsMessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true, "Excluindo dados do projeto...");
        // Declared outside the try so it can be read after the finally clears busy.
        ApiCallResult result;
        try
        {
            // Unlike the other handlers, the settings load is inside the busy window.
            var settings = await _settingsService.LoadAsync();
            result = await _apiClient.PurgeProjectAsync(settings.ApiUrl, _project.ProjectId);
        }
        finally
        {
            SetBusy(false);
        }

        if (!result.Success)
        {
            DevToolsMessageBox.Warning(Window.GetWindow(this), result.Error ?? "Não foi possível excluir os dados do projeto.", "Excluir definitivamente");
            return;
        }

        // Same exit as removal: refresh the shell label and then navigate back, only after the
        // server confirms the purge.
        _refreshShellProjectLabel();
        _navigateBack();
    }
}
