/*
 * Shows the projects the API returns for the saved API URL: LoadAsync clears the bound collection,
 * refills it from the API, switches between the empty message and the grid, then refreshes the
 * project quota line and the "new" button. The first load, run from the Loaded event, also opens
 * the blank form when there are no projects. Grid taps and double taps pass the selected project
 * to the detail navigation callback, and the new button passes null to the form callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using Syncfusion.UI.Xaml.Grid;
using ProjectFlow.Agent.Components;
using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Services;
using Controls = System.Windows.Controls;

namespace ProjectFlow.Agent.Views;

/// <summary>
/// Listagem dos projetos que a API devolve para esta credencial. Recarrega sempre que
/// a tela é exibida, para refletir cadastros/remoções feitos via formulário.
/// </summary>
public partial class ProjectsView : Controls.UserControl
{
    private readonly AgentSettingsService _settingsService;
    private readonly ProjectFlowApiClient _apiClient;
    private readonly TemplateService _templateService;
    private readonly Action _refreshShellProjectLabel;
    private readonly Action<LocalProject?> _navigateToForm;
    private readonly Action<LocalProject> _navigateToDetail;
    private readonly ObservableCollection<LocalProject> _projects = new();
    /// <summary>
    /// Set while a load is running, so a call that arrives mid-load returns at once instead of
    /// filling the collection twice.
    /// </summary>
    private bool _loading;

    public ProjectsView(AgentSettingsService settingsService, ProjectFlowApiClient apiClient, Action refreshShellProjectLabel, TemplateService templateService, Action<LocalProject?> navigateToForm, Action<LocalProject> navigateToDetail)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _apiClient = apiClient;
        _refreshShellProjectLabel = refreshShellProjectLabel;
        _templateService = templateService;
        _navigateToForm = navigateToForm;
        _navigateToDetail = navigateToDetail;

        ProjectsGrid.ItemsSource = _projects;
        Loaded += async (_, _) => await LoadAsync(openFormIfEmpty: true);
    }

    public async Task LoadAsync(bool openFormIfEmpty = false)
    {
        if (_loading) return;
        _loading = true;

        // The collection is cleared before the awaits, so the grid empties while the API call is
        // in flight.
        _projects.Clear();
        var settings = await _settingsService.LoadAsync();
        foreach (var p in await _apiClient.ListAgentProjectsAsync(settings.ApiUrl))
            _projects.Add(p);

        EmptyText.Visibility = _projects.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ProjectsGrid.Visibility = _projects.Count == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        await RefreshProjectQuotaAsync(settings.ApiUrl);

        // Only the Loaded handler passes true, so later reloads never redirect to the form.
        if (openFormIfEmpty && _projects.Count == 0) _navigateToForm(null);
        _loading = false;
    }

    /// <summary>Lê o whoami e mostra "X de Y projetos usados" + bloqueia o "Novo" quando a cota esgotar (só quando já carregou ao menos um projeto — sem lista carregada o limite fica implícito na própria API).</summary>
    private async Task RefreshProjectQuotaAsync(string apiUrl)
    {
        var whoami = await _apiClient.GetWhoAmIAsync(apiUrl);
        // The quota line is hidden and the button enabled when whoami is null, MaxProjects is
        // missing or not positive, or no project was listed.
        if (whoami is not { MaxProjects: > 0 } || _projects.Count == 0)
        {
            ProjectQuotaText.Visibility = System.Windows.Visibility.Collapsed;
            AddProjectButton.IsEnabled = true;
            return;
        }

        // When the API does not send ProjectsUsed, the listed count is used: with 3 projects
        // listed and MaxProjects 3, used is 3, atLimit is true and the button is disabled; with
        // MaxProjects 5 the text reads "3 de 5 projetos usados."
        var used = whoami.ProjectsUsed ?? _projects.Count;
        var max = whoami.MaxProjects!.Value;
        var atLimit = used >= max;
        ProjectQuotaText.Text = atLimit
            ? $"Você atingiu o limite de {max} projetos desta credencial."
            : $"{used} de {max} projetos usados.";
        ProjectQuotaText.Visibility = System.Windows.Visibility.Visible;
        AddProjectButton.IsEnabled = !atLimit;
    }

    private void NewButton_Click(object sender, RoutedEventArgs e) => _navigateToForm(null);

    private void ProjectsGrid_CellTapped(object? sender, GridCellTappedEventArgs e)
    {
        // A single tap opens the detail only from a template column; the double tap below opens it
        // from any cell.
        if (e.Column is not GridTemplateColumn) return;

        if (ProjectsGrid.SelectedItem is not LocalProject project) return;
        _navigateToDetail(project);
    }

    private void ProjectsGrid_CellDoubleTapped(object? sender, GridCellDoubleTappedEventArgs e)
    {
        if (ProjectsGrid.SelectedItem is not LocalProject project) return;
        _navigateToDetail(project);
    }
}
