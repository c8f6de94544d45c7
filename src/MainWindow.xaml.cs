using System.Windows;
using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Services;
using ProjectFlow.Agent.Views;

namespace ProjectFlow.Agent;

/// <summary>
/// Casca do agente: navegação entre as telas, rótulo do projeto ativo e overlay de ocupado. Todas
/// as telas recebem os mesmos serviços criados pelo App.
/// </summary>
public partial class MainWindow : Window
{
    private const string GuideFileName = "guia-do-agente.md";

    private readonly AgentSettingsService _settingsService;
    private readonly ProjectFlowApiClient _apiClient;
    private readonly TemplateService _templateService;
    private readonly GitWatcherService _gitWatcherService;
    private readonly BackgroundSyncService _backgroundSyncService;

    public MainWindow(
        AgentSettingsService settingsService,
        ProjectFlowApiClient apiClient,
        TemplateService templateService,
        GitWatcherService gitWatcherService,
        BackgroundSyncService backgroundSyncService)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _apiClient = apiClient;
        _templateService = templateService;
        _gitWatcherService = gitWatcherService;
        _backgroundSyncService = backgroundSyncService;

        Title = AgentVersionInfo.IsBeta
            ? $"ProjectFlow Agent {AgentVersionInfo.DisplayVersion} ({AgentVersionInfo.Channel})"
            : $"ProjectFlow Agent {AgentVersionInfo.DisplayVersion}";
        Loaded += async (_, _) => await RefreshProjectLabelAsync();
        ShowDashboard();
    }

    private void DashboardButton_Click(object sender, RoutedEventArgs e) => ShowDashboard();

    private void ProjectsButton_Click(object sender, RoutedEventArgs e) => ShowProjects();

    private void StatusButton_Click(object sender, RoutedEventArgs e) =>
        ContentHost.Content = new StatusView(_settingsService, _apiClient, _gitWatcherService);

    private void SettingsButton_Click(object sender, RoutedEventArgs e) =>
        ContentHost.Content = new SettingsView(_settingsService, _gitWatcherService, _apiClient, RefreshProjectLabel, ShowGuide);

    private void ShowDashboard() =>
        ContentHost.Content = new DashboardView(_settingsService, _apiClient, _gitWatcherService, _backgroundSyncService);

    private void ShowProjects() =>
        ContentHost.Content = new ProjectsView(_settingsService, _apiClient, RefreshProjectLabel, _templateService, ShowForm, ShowDetail);

    private void ShowDetail(LocalProject project) =>
        ContentHost.Content = new ProjectDetailView(
            project, _settingsService, _templateService, ShowProjects, ShowForm, RefreshProjectLabel,
            _apiClient, _gitWatcherService, _backgroundSyncService, SetGlobalBusy);

    private void ShowForm(LocalProject? existing) =>
        ContentHost.Content = new ProjectFormView(
            _apiClient, _settingsService, _templateService, existing, ShowGuide,
            async saved =>
            {
                ShowDetail(saved);
                await RefreshProjectLabelAsync();
            },
            () =>
            {
                // Voltar para a lista reabriria o formulário quando ela está vazia.
                if (existing is null)
                    ShowDashboard();
                else
                    ShowDetail(existing);
                return Task.CompletedTask;
            });

    private void ShowGuide()
    {
        var returnTo = ContentHost.Content;
        ContentHost.Content = new GuideView(GuideFileName, () => ContentHost.Content = returnTo);
    }

    private void SetGlobalBusy(bool busy, string message)
    {
        BusyText.Text = message;
        BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshProjectLabel() => _ = RefreshProjectLabelAsync();

    private async Task RefreshProjectLabelAsync()
    {
        var settings = await _settingsService.LoadAsync();
        var current = (await _apiClient.ListAgentProjectsAsync(settings.ApiUrl)).FirstOrDefault(p => p.IsCurrent);
        CurrentProjectText.Text = current is null ? "Nenhum projeto ativo" : $"Projeto ativo: {current.Name}";
    }
}
