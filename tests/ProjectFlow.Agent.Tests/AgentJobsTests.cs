using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Services;

namespace ProjectFlow.Agent.Tests;

public sealed class AgentJobsTests
{
    [Fact]
    public async Task Credential_setup_is_refused_and_settings_round_trip()
    {
        var (api, url) = await TestFiles.NewAgentAsync();

        Assert.Equal((false, "Esta credencial não pode ser ativada."), await api.ActivateCredentialAsync(url, "client", "secret", MachineFingerprintService.Compute()));
        Assert.Null(await api.CheckIsMasterAsync(url, "client", "secret"));

        var path = Path.Combine(TestFiles.NewDirectory(), "agent.settings.json");
        var defaults = await new AgentSettingsService(path).LoadAsync();
        Assert.Equal((5, "", "http://localhost:5080"), (defaults.SyncIntervalMinutes, defaults.ClientId, defaults.ApiUrl));
        await new AgentSettingsService(path).SaveAsync(new AgentSettings { ApiUrl = url, ClientId = "client", SyncIntervalMinutes = 9 });
        var loaded = await new AgentSettingsService(path).LoadAsync();
        Assert.Equal((9, "client", url, ""), (loaded.SyncIntervalMinutes, loaded.ClientId, loaded.ApiUrl, loaded.ClientSecret));
    }

    [Fact]
    public async Task Update_check_offers_only_a_higher_build_from_the_feed()
    {
        // The test assembly's metadata names this feed and build 10.
        var build = 11;
        var feed = WebApplication.Create(["--Logging:LogLevel:Default=Warning"]);
        feed.Urls.Add("http://127.0.0.1:47831");
        feed.MapGet("/latest.json", () => Results.Json(new { version = "2.0.0", build, url = "https://downloads.example.com/setup.exe" }));
        await feed.StartAsync();
        try
        {
            Assert.Equal(new AgentUpdateInfo("2.0.0", 11, "https://downloads.example.com/setup.exe"), await new UpdateCheckService().CheckAsync());
            build = 10;
            Assert.Null(await new UpdateCheckService().CheckAsync());
        }
        finally
        {
            await feed.StopAsync();
        }
    }

    [Fact]
    public async Task Feedback_prompt_waits_seven_days_and_stops_once_shown()
    {
        var prompt = new FeedbackPromptService();
        Assert.False(await prompt.ShouldPromptAsync());

        var statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProjectFlow", "feedback-prompt.json");
        File.WriteAllText(statePath, JsonSerializer.Serialize(new { FirstRunAt = DateTimeOffset.UtcNow.AddDays(-8), Shown = false }));
        Assert.True(await prompt.ShouldPromptAsync());

        await prompt.MarkShownAsync();
        Assert.False(await prompt.ShouldPromptAsync());
    }
}
