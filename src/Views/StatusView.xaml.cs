/*
 * Shows the current project, last run time, status and last error in a user control, refreshing
 * when it loads and when the reload button is clicked. Settings come from AgentSettingsService and
 * the current project from the API. Run time, status and error come from the GitWatcherService
 * instance passed in.
 */
using System.Windows.Controls;
using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Services;

namespace ProjectFlow.Agent.Views;

public partial class StatusView : UserControl
{
    private readonly AgentSettingsService _settingsService;
    private readonly ProjectFlowApiClient _apiClient;
    private readonly GitWatcherService _gitWatcherService;

    public StatusView(
        AgentSettingsService settingsService,
        ProjectFlowApiClient apiClient,
        GitWatcherService gitWatcherService)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _apiClient = apiClient;
        _gitWatcherService = gitWatcherService;

        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        AgentSettings settings;
        try
        {
            settings = await _settingsService.LoadAsync();
        }
        catch (Exception ex)
        {
            // Configurações ilegíveis: o erro aparece na tela em vez de derrubar o app.
            ErrorText.Text = $"Erro: {ex.Message}";
            return;
        }

        // ApiUrl may still be empty here if neither the settings file nor the assembly metadata
        // supplied one.
        var currentProject = (await _apiClient.ListAgentProjectsAsync(settings.ApiUrl))
            .FirstOrDefault(x => x.IsCurrent);

        ProjectText.Text = currentProject is null
            ? "Projeto atual: nenhum"
            : $"Projeto atual: {currentProject.Name}";

        LastRunText.Text = _gitWatcherService.LastRunAt is null
            ? "Última execução: nunca"
            : $"Última execução: {_gitWatcherService.LastRunAt:dd/MM/yyyy HH:mm:ss}";

        StatusText.Text = $"Status: {_gitWatcherService.LastStatus}";
        ErrorText.Text = string.IsNullOrWhiteSpace(_gitWatcherService.LastError)
            ? string.Empty
            : $"Erro: {_gitWatcherService.LastError}";
    }

    private async void ReloadButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button is disabled and a loading text is shown while refreshing, so repeated clicks
        // don't start overlapping refreshes.
        ReloadButton.IsEnabled = false;
        LoadingText.Visibility = System.Windows.Visibility.Visible;
        await RefreshAsync();
        LoadingText.Visibility = System.Windows.Visibility.Collapsed;
        ReloadButton.IsEnabled = true;
    }
}
