/*
 * Loads the saved agent settings into the form, shows the last sync status read from the git
 * watcher, and warns when the saved credential is reported as master. Saving checks the interval,
 * requires an API URL, rejects a master credential and, only when the client id or secret changed,
 * activates the credential with this machine's fingerprint. Only after every check passes are the
 * settings written, the new credentials handed to the API client and the optional callback
 * invoked.
 */
using System.Windows;
using ProjectFlow.Agent.Components;
using ProjectFlow.Agent.Services;
using Controls = System.Windows.Controls;

namespace ProjectFlow.Agent.Views;

/// <summary>
/// Configurações do agent (intervalo de sincronização e credencial). A URL do host da API é fixa (injetada pelo instalador) —
/// não aparece aqui.
/// </summary>
public partial class SettingsView : Controls.UserControl
{
    private readonly AgentSettingsService _settingsService;
    private readonly GitWatcherService _gitWatcherService;
    private readonly ProjectFlowApiClient _apiClient;
    private readonly Action? _onCredentialsSaved;
    private readonly Action? _onShowGuide;

    public SettingsView(AgentSettingsService settingsService, GitWatcherService gitWatcherService, ProjectFlowApiClient apiClient, Action? onCredentialsSaved = null, Action? onShowGuide = null)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _gitWatcherService = gitWatcherService;
        _apiClient = apiClient;
        _onCredentialsSaved = onCredentialsSaved;
        _onShowGuide = onShowGuide;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        var settings = await _settingsService.LoadAsync();
        SyncIntervalTextBox.Text = settings.SyncIntervalMinutes.ToString();
        ClientIdTextBox.Text = settings.ClientId;
        ClientSecretBox.Password = settings.ClientSecret;
        RefreshSyncStatus();

        // The "is true" test treats a null answer from the master check as not master, so a failed
        // check shows no warning.
        if (!string.IsNullOrWhiteSpace(settings.ClientId) && !string.IsNullOrWhiteSpace(settings.ClientSecret)
            && await _apiClient.CheckIsMasterAsync(settings.ApiUrl, settings.ClientId, settings.ClientSecret) is true)
        {
            SetError(CredentialError, "A credencial salva aqui é master — o agente não vai conseguir cadastrar/sincronizar nenhum projeto. Troque por uma credencial de cliente comum.");
        }
    }

    private void RefreshSyncStatus()
    {
        // Read once on load and again after a save, so these texts do not update live while the
        // view is open.
        LastSyncStatusText.Text = _gitWatcherService.LastStatus;
        LastSyncTimeText.Text = _gitWatcherService.LastRunAt.HasValue
            ? _gitWatcherService.LastRunAt.Value.ToString("dd/MM/yyyy HH:mm:ss")
            : "Nunca executado.";
    }

    /// <summary>
    /// Typing in the interval box hides the earlier interval error.
    /// </summary>
    private void SyncIntervalTextBox_TextChanged(object sender, Controls.TextChangedEventArgs e) => SetError(SyncIntervalError, null);

    private static void SetError(Controls.TextBlock block, string? message)
    {
        block.Text = message ?? string.Empty;
        block.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SetError(CredentialError, null);

        // The trimmed text must parse as an integer of at least 1: " 5 " passes, while "0", "-2"
        // or "abc" show the error and nothing is saved.
        if (!int.TryParse(SyncIntervalTextBox.Text.Trim(), out var interval) || interval < 1)
        {
            SetError(SyncIntervalError, "Informe um intervalo válido (mínimo 1 minuto).");
            return;
        }

        var settings = await _settingsService.LoadAsync();

        if (string.IsNullOrWhiteSpace(settings.ApiUrl))
        {
            DevToolsMessageBox.Warning(System.Windows.Window.GetWindow(this), "Este instalador não tem uma URL de API configurada. Gere um novo instalador informando a URL antes de continuar.", "URL da API ausente");
            return;
        }

        var newClientId = ClientIdTextBox.Text.Trim();
        var newClientSecret = ClientSecretBox.Password;
        // The client id is trimmed but the secret is compared exactly as typed, so a trailing
        // space counts as a change.
        var credentialChanged = newClientId != settings.ClientId || newClientSecret != settings.ClientSecret;

        // When either field is blank, the master check and activation are skipped and the blank
        // values are saved as entered.
        if (!string.IsNullOrWhiteSpace(newClientId) && !string.IsNullOrWhiteSpace(newClientSecret))
        {
            // Credencial master não pode ser usada pelo agente: bloqueia antes de qualquer ativação com ela.
            if (await _apiClient.CheckIsMasterAsync(settings.ApiUrl, newClientId, newClientSecret) is true)
            {
                SetError(CredentialError, "Essa credencial é master — o agente não pode usá-la. Peça uma credencial de cliente comum pra quem tem a master.");
                return;
            }

            // Só ativa (registrando a máquina pelo fingerprint) quando a credencial mudou; salvar sem trocar a
            // credencial (ex.: mexeu só no intervalo) não ativa de novo.
            if (credentialChanged)
            {
                var fingerprint = MachineFingerprintService.Compute();
                var (activated, activateError) = await _apiClient.ActivateCredentialAsync(settings.ApiUrl, newClientId, newClientSecret, fingerprint);
                if (!activated)
                {
                    SetError(CredentialError, activateError ?? "Não foi possível ativar essa credencial.");
                    return;
                }
            }
        }

        // Settings were reloaded above, so fields not edited here, such as the API URL, are kept
        // as stored.
        settings.SyncIntervalMinutes = interval;
        settings.ClientId = newClientId;
        settings.ClientSecret = newClientSecret;
        await _settingsService.SaveAsync(settings);
        // Pushes the saved pair into the API client, so later calls use the new credential without
        // a restart.
        _apiClient.SetCredentials(settings.ClientId, settings.ClientSecret);
        RefreshSyncStatus();
        _onCredentialsSaved?.Invoke();
    }

    private void ShowGuideButton_Click(object sender, RoutedEventArgs e) => _onShowGuide?.Invoke();
}
