/*
 * Shows the current project, the git watcher's last run time and status, and, for a test
 * credential with an expiry date, its days left and project quota. Every value is re-read from the
 * services on each refresh. A refresh runs when the control loads. The update button first runs
 * the git watcher sync, then the background sync of the current project, and then the refresh, so
 * the view shows the result of both syncs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Services;

namespace ProjectFlow.Agent.Views;

public partial class DashboardView : UserControl
{
    private readonly AgentSettingsService _settingsService;
    private readonly ProjectFlowApiClient _apiClient;
    private readonly GitWatcherService _gitWatcherService;
    private readonly BackgroundSyncService _backgroundSyncService;

    public DashboardView(
        AgentSettingsService settingsService,
        ProjectFlowApiClient apiClient,
        GitWatcherService gitWatcherService,
        BackgroundSyncService backgroundSyncService)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _apiClient = apiClient;
        _gitWatcherService = gitWatcherService;
        _backgroundSyncService = backgroundSyncService;

        // Loaded can fire again when the control is re-added to the visual tree, and each time it
        // triggers a full refresh.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        var settings = await _settingsService.LoadAsync();
        var projects = await _apiClient.ListAgentProjectsAsync(settings.ApiUrl);
        // When no project is flagged IsCurrent, the text says none is selected. The count passed
        // on below still covers every listed project.
        var current = projects.FirstOrDefault(x => x.IsCurrent);
        ProjectText.Text = current is null ? "Nenhum projeto atual selecionado." : $"Projeto: {current.Name}";
        LastSyncText.Text = _gitWatcherService.LastRunAt.HasValue
            ? $"Última sincronização: {_gitWatcherService.LastRunAt.Value:dd/MM/yyyy HH:mm:ss}"
            : "Última sincronização: nunca";
        StatusText.Text = string.IsNullOrWhiteSpace(_gitWatcherService.LastStatus)
            ? string.Empty
            : $"Status: {_gitWatcherService.LastStatus}";

        // The number of listed projects serves as the quota fallback when the server reports no
        // usage.
        await RefreshCredentialInfoAsync(settings.ApiUrl, projects.Count);
    }

    private async Task RefreshCredentialInfoAsync(string apiUrl, int localProjectCount)
    {
        var whoami = await _apiClient.GetWhoAmIAsync(apiUrl);
        // The credential panel is hidden unless whoami returned a test credential that has an
        // expiry date.
        if (whoami is null || !whoami.IsTestCredential || whoami.ExpiresAt is null)
        {
            CredentialInfoBorder.Visibility = Visibility.Collapsed;
            return;
        }

        var expiresAt = whoami.ExpiresAt.Value.ToLocalTime();
        // Only calendar dates in local time are compared. An expiry tomorrow at 00:10, checked
        // today at 23:50, gives 1 day and reads "expira amanhã". An expiry dated today gives 0 and
        // reads as expired.
        var daysLeft = (int)Math.Ceiling((expiresAt.Date - DateTime.Now.Date).TotalDays);
        CredentialInfoText.Text = daysLeft > 0
            ? daysLeft == 1
                ? "Credencial de teste · expira amanhã"
                : $"Credencial de teste · expira em {expiresAt:dd/MM/yyyy} ({daysLeft} dias)"
            : "Credencial de teste · expirada";

        // The quota line shows only when a positive maximum exists and at least one project is
        // listed. With max 3 and used 3, the limit message appears. With used 2, it reads "2 de
        // 3".
        if (whoami.MaxProjects is > 0 && localProjectCount > 0)
        {
            var used = whoami.ProjectsUsed ?? localProjectCount;
            CredentialQuotaText.Text = used >= whoami.MaxProjects.Value
                ? $"Você atingiu o limite de {whoami.MaxProjects} projetos desta credencial."
                : $"{used} de {whoami.MaxProjects} projetos usados.";
            CredentialQuotaText.Visibility = Visibility.Visible;
        }
        else
        {
            CredentialQuotaText.Visibility = Visibility.Collapsed;
        }

        CredentialInfoBorder.Visibility = Visibility.Visible;
    }

    private async void UpdateNowButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled and the syncing text stays visible through all three awaited
        // steps, which blocks a second click from starting overlapping syncs.
        UpdateButton.IsEnabled = false;
        SyncingText.Visibility = Visibility.Visible;
        await _gitWatcherService.SyncNowAsync();
        await _backgroundSyncService.SyncCurrentProjectAsync();
        await RefreshAsync();
        SyncingText.Visibility = Visibility.Collapsed;
        UpdateButton.IsEnabled = true;
    }
}
