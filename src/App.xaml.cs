using System.Diagnostics;
using System.Windows;
using ProjectFlow.Agent.Components;
using ProjectFlow.Agent.Services;

namespace ProjectFlow.Agent;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settingsService = new AgentSettingsService();
        var apiClient = new ProjectFlowApiClient();
        var fileWriter = new ContextFileWriter();
        var docSyncRotationService = new DocSyncRotationService();
        var templateService = new TemplateService();
        var gitWatcherService = new GitWatcherService(settingsService, apiClient);
        var backgroundSyncService = new BackgroundSyncService(settingsService, apiClient, fileWriter, docSyncRotationService);
        var updateCheckService = new UpdateCheckService();
        var feedbackPromptService = new FeedbackPromptService();

        var splash = new SplashScreen();
        splash.Show();

        splash.SetStatus("Carregando configurações...");
        var settings = await settingsService.LoadAsync();
        if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
        {
            splash.SetStatus("Aguardando a credencial do agente...");
            if (new CredentialsSetupWindow(settingsService, apiClient).ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            settings = await settingsService.LoadAsync();
        }

        apiClient.SetCredentials(settings.ClientId, settings.ClientSecret);

        // Só a credencial recusada bloqueia; API fora do ar não impede o agente de abrir.
        splash.SetStatus("Validando credencial...");
        var (outcome, _) = await apiClient.TryListAgentProjectsAsync(settings.ApiUrl);
        if (outcome == AgentProjectsListOutcome.Unauthorized)
        {
            splash.ShowBlocked(
                "Credencial recusada",
                "A API recusou a credencial deste agente. Confira o Client ID e o Client Secret com quem a emitiu.");
            return;
        }

        splash.SetStatus("Procurando atualizações...");
        var update = await updateCheckService.CheckAsync();
        if (update is not null
            && DevToolsMessageBox.Confirm(splash, $"A versão {update.Version} do agente está disponível. Deseja baixá-la agora?", "Atualização disponível") == DevToolsMessageBoxResult.Yes)
        {
            Process.Start(new ProcessStartInfo(update.InstallerUrl) { UseShellExecute = true });
        }

        splash.SetStatus("Abrindo...");
        var mainWindow = new MainWindow(settingsService, apiClient, templateService, gitWatcherService, backgroundSyncService);
        MainWindow = mainWindow;
        // O app termina quando a janela principal fecha, depois de parar as varreduras.
        mainWindow.Closed += async (_, _) =>
        {
            await gitWatcherService.StopAsync();
            await backgroundSyncService.StopAsync();
            Shutdown();
        };
        mainWindow.Show();
        await splash.CloseAfterMinTimeAsync();

        await gitWatcherService.StartAsync();
        await backgroundSyncService.StartAsync();

        if (await feedbackPromptService.ShouldPromptAsync())
        {
            if (DevToolsMessageBox.Confirm(mainWindow, "Está gostando do agente? Conte pra gente o que achou em um formulário rápido.", "Sua opinião") == DevToolsMessageBoxResult.Yes)
            {
                FeedbackLinks.OpenFeedbackForm();
            }

            await feedbackPromptService.MarkShownAsync();
        }
    }
}
