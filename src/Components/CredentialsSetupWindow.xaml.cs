using System.Net.Http;
using System.Windows;
using ProjectFlow.Agent.Services;

namespace ProjectFlow.Agent.Components;

public partial class CredentialsSetupWindow : Window
{
    private readonly AgentSettingsService _settingsService;
    private readonly ProjectFlowApiClient _apiClient;

    public CredentialsSetupWindow(AgentSettingsService settingsService, ProjectFlowApiClient apiClient)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _apiClient = apiClient;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The agent cannot run without a credential — closing this window unfinished (e.g. the X button) must mean
        // "abort", not "continue with no credential".
        if (DialogResult != true)
        {
            // Only SaveButton_Click sets DialogResult to true; any other close answers false, and the
            // caller then shuts the agent down.
            DialogResult = false;
        }

        base.OnClosing(e);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SetError(null);
        var clientId = ClientIdTextBox.Text.Trim();
        var clientSecret = ClientSecretBox.Password;

        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            SetError("Informe o Client ID e o Client Secret.");
            return;
        }

        var settings = await _settingsService.LoadAsync();

        // A master credential must be rejected here: the agent works on a specific customer's project and must never
        // hold a credential that can see or administer everyone's.
        var master = await _apiClient.CheckIsMasterAsync(settings.ApiUrl, clientId, clientSecret);
        // Only an explicit true blocks; a null result goes on to activation.
        if (master == true)
        {
            SetError("Essa credencial é master — o agente não pode usá-la. Peça uma credencial de cliente comum pra quem tem a master.");
            return;
        }

        // Activation ties the credential to this machine's fingerprint.
        var fingerprint = MachineFingerprintService.Compute();
        var (activationOk, activationError) = await _apiClient.ActivateCredentialAsync(settings.ApiUrl, clientId, clientSecret, fingerprint);
        if (!activationOk)
        {
            SetError(activationError ?? "Não foi possível ativar essa credencial.");
            return;
        }

        // The credential is persisted only after activation succeeds, so a rejected one is never
        // saved.
        settings.ClientId = clientId;
        settings.ClientSecret = clientSecret;
        await _settingsService.SaveAsync(settings);
        _apiClient.SetCredentials(clientId, clientSecret);

        // Setting DialogResult closes the modal window and lets OnClosing through.
        DialogResult = true;
    }

    private void SetError(string? message)
    {
        ErrorText.Text = message ?? string.Empty;
        ErrorText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
