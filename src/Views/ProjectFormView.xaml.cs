using System.IO;
using System.Text;
using ProjectFlow.Agent.Components;
using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Services;
using Controls = System.Windows.Controls;

namespace ProjectFlow.Agent.Views;

/// <summary>
/// Formulário de cadastro/edição de projeto: o usuário informa o caminho do repositório e o Agent detecta a partir
/// da(s) solução(ões) .sln/.slnx da pasta — o nome legível (para exibição) é o nome do arquivo sem a extensão e a
/// chave de matching da API é esse mesmo nome transformado num slug (ex.: "MeuApp.Cpf.Validator" → "meuapp-cpf-validator").
/// </summary>
public partial class ProjectFormView : Controls.UserControl
{
    private readonly ProjectFlowApiClient _apiClient;
    private readonly AgentSettingsService _settingsService;
    private readonly TemplateService _templateService;
    private readonly LocalProject? _existing;
    private readonly Action _onOpenGuide;
    private readonly Func<LocalProject, System.Threading.Tasks.Task> _onSaved;
    private readonly Func<System.Threading.Tasks.Task> _onCancelled;

    private string? _detectedName;
    private string? _detectedKey;

    public ProjectFormView(ProjectFlowApiClient apiClient, AgentSettingsService settingsService, TemplateService templateService, LocalProject? existing, Action onOpenGuide, Func<LocalProject, System.Threading.Tasks.Task> onSaved, Func<System.Threading.Tasks.Task> onCancelled)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _settingsService = settingsService;
        _templateService = templateService;
        _existing = existing;
        _onOpenGuide = onOpenGuide;
        _onSaved = onSaved;
        _onCancelled = onCancelled;

        // In edit mode the saved name and key are pre-filled, so Confirm works without detecting
        // the solution again.
        if (existing is not null)
        {
            LocalPathSelector.SelectedPath = existing.LocalPath;
            _detectedName = existing.Name;
            _detectedKey = existing.ProjectKey;
            ShowDetected(existing.Name, existing.ProjectKey);
            PageTitle.Text = "Editar projeto";
            PageSubtitle.Text = "Altere os dados do projeto.";
            ConfirmButton.Content = "Salvar";
        }

        // Subscribed only after pre-filling, so setting SelectedPath above cannot reach
        // OnPathChanged and clear the pre-filled name and key.
        LocalPathSelector.PathChanged += OnPathChanged;
    }

    /// <summary>
    /// Clears the previous detection first. Any failure below leaves name and key null, and Confirm
    /// then refuses to proceed.
    /// </summary>
    private void OnPathChanged(string path)
    {
        SetError(LocalPathError, null);
        DetectedCard.Visibility = System.Windows.Visibility.Collapsed;
        _detectedName = null;
        _detectedKey = null;

        if (string.IsNullOrWhiteSpace(path)) { SetError(LocalPathError, "Selecione o caminho do repositório."); return; }
        if (!Directory.Exists(path)) { SetError(LocalPathError, "O caminho informado não existe ou não é acessível."); return; }

        var solutionPath = FindSolutionFile(path);
        if (solutionPath is null)
        {
            // This only warns. Name and key stay null, so Confirm returns without a message of its
            // own.
            DevToolsMessageBox.Warning(System.Windows.Window.GetWindow(this), "Nenhum arquivo .sln ou .slnx encontrado na pasta selecionada.", "Solução não encontrada");
            return;
        }

        var pretty = Path.GetFileNameWithoutExtension(solutionPath);
        var key = GenerateSlug(pretty);
        _detectedName = pretty;
        _detectedKey = key;
        ShowDetected(pretty, key);
    }

    private void ShowDetected(string name, string key)
    {
        DetectedNameText.Text = name;
        DetectedKeyText.Text = key;
        DetectedCard.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Procura a solução primeiro na pasta "src" do repositório e, se não houver, na própria raiz.
    /// </summary>
    private static string? FindSolutionFile(string root)
    {
        // When both folders contain a solution, the one under "src" wins.
        return FindSolutionInDirectory(Path.Combine(root, "src")) ?? FindSolutionInDirectory(root);
    }

    /// <summary>Primeiro .sln (ou, na falta dele, .slnx) diretamente na pasta informada.</summary>
    internal static string? FindSolutionInDirectory(string dir)
    {
        if (!Directory.Exists(dir)) return null;
        // A .slnx is used only when the folder has no .sln at all. With several matches, the first
        // file returned is taken.
        return Directory.GetFiles(dir, "*.sln", SearchOption.TopDirectoryOnly).FirstOrDefault()
            ?? Directory.GetFiles(dir, "*.slnx", SearchOption.TopDirectoryOnly).FirstOrDefault();
    }

    /// <summary>Slug a partir do nome do .sln (ex.: "MeuApp.Cpf.Validator" → "meuapp-cpf-validator").</summary>
    private static string GenerateSlug(string input)
    {
        // An empty result makes Confirm refuse to proceed. This also happens when the name holds
        // no letters or digits.
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        var sb = new StringBuilder();
        foreach (var ch in input.Trim().ToLowerInvariant())
        {
            // Letters and digits are kept, including accented ones. Space, hyphen, underscore and
            // '.' become '-', and every other character is dropped.
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (ch is ' ' or '-' or '_' or '.') sb.Append('-');
        }
        // Only leading and trailing hyphens are trimmed. Repeated separators stay, so "My  App_"
        // gives "my--app".
        return sb.ToString().Trim('-');
    }

    private static void SetError(Controls.TextBlock block, string? message)
    {
        block.Text = message ?? string.Empty;
        block.Visibility = message is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    private async void ConfirmButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var path = LocalPathSelector.SelectedPath?.Trim() ?? string.Empty;
        var valid = true;

        // The path is checked again because the folder may have changed since it was selected.
        if (string.IsNullOrWhiteSpace(path)) { SetError(LocalPathError, "Selecione o caminho do repositório."); valid = false; }
        else if (!Directory.Exists(path)) { SetError(LocalPathError, "O caminho informado não existe ou não é acessível."); valid = false; }
        else if (string.IsNullOrWhiteSpace(_detectedName) || string.IsNullOrWhiteSpace(_detectedKey)) valid = false;

        if (!valid) return;

        // Disabled while the awaits run to avoid a double submit. The finally block re-enables it,
        // including on the early returns.
        ConfirmButton.IsEnabled = false;
        try
        {
            var settings = await _settingsService.LoadAsync();
            Guid? projectId = _existing?.ProjectId;

            // Asks the API for an Id when the project is new, when another solution changed the
            // key, or when no Id was stored. Otherwise the stored Id is reused.
            if (_existing is null || _existing.ProjectKey != _detectedKey || projectId is null)
            {
                var (id, error) = await ResolveProjectIdAsync(settings.ApiUrl, _detectedName!, _detectedKey!);
                if (id is null) { ShowSyncError(error); return; }
                projectId = id;
            }

            // The project returned by the API, not local state, is what gets passed to _onSaved.
            var (updated, syncError) = await _apiClient.SetAgentProjectLocalPathAsync(settings.ApiUrl, projectId.Value, path);
            if (updated is null) { ShowSyncError(syncError); return; }

            // Auto-aplica os arquivos de standards na primeira vez que o projeto é cadastrado (só se a API confirmou o cadastro).
            if (_existing is null)
            {
                try { await _templateService.ApplyAsync(path, settings.ApiUrl, settings.ClientId, settings.ClientSecret, projectId.Value); }
                catch { /* problema pontual na aplicação de templates não impede o cadastro do projeto */ }
            }

            await _onSaved(updated);
        }
        finally
        {
            ConfirmButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Resolve o Id do projeto na API para esta credencial (via VerifyProject): se esta credencial já tem esse projeto,
    /// reaproveita o Id (não duplica); caso contrário, cadastra na API.
    /// </summary>
    private async System.Threading.Tasks.Task<(Guid? ProjectId, string? Error)> ResolveProjectIdAsync(string apiUrl, string name, string projectKey)
    {
        // The verify error is kept as the fallback message in case creation fails without an error
        // of its own.
        var (verified, verifyError) = await _apiClient.VerifyProjectAsync(apiUrl, projectKey);
        // An Id is reused only when the key is registered and an Id came back. In every other case
        // a new project is created.
        if (verified?.IsRegistered == true && verified.ProjectId is { } existingApiId)
            return (existingApiId, null);

        var (created, createError) = await _apiClient.CreateProjectAsync(apiUrl, name, projectKey);
        if (created is null)
            return (null, createError ?? verifyError);

        return (created.Id, null);
    }

    private void ShowSyncError(string? error)
    {
        // A null or empty error falls back to the generic message.
        var msg = !string.IsNullOrEmpty(error) ? error : "Não foi possível sincronizar o projeto com a API.";
        DevToolsMessageBox.Warning(System.Windows.Window.GetWindow(this), msg, "Aviso");
    }

    private async void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await _onCancelled();
    }

    private void OpenGuideButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _onOpenGuide();
    }
}
