/*
 * Shared helpers for the agent tests: unique temp folders, one in-process ProjectFlowApiStub
 * started lazily on a loopback port, agents with fresh credentials, linked projects, settings
 * files, throwaway git repositories and a URL nothing listens on. The API starts on the first
 * NewAgentAsync call and is reused by every later test in the process, so tests keep apart through
 * new credentials and keys rather than new servers. A module initializer points XDG_CONFIG_HOME at
 * a temp folder before any test runs.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Services;
using ProjectFlow.Api;

namespace ProjectFlow.Agent.Tests;

internal static class TestFiles
{
    /// <summary>
    /// Lazy runs StartApiAsync once and every caller awaits the same task, so concurrent tests
    /// start only one API.
    /// </summary>
    private static readonly Lazy<Task<string>> ApiUrl = new(StartApiAsync);

    // Settings, logs and the feedback state go to a temporary AppData, not the user's.
    [ModuleInitializer]
    internal static void UseTemporaryAppData() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDirectory());

    public static string NewDirectory()
    {
        // Each call gets a GUID-named folder under projectflow-tests in the temp directory;
        // nothing here deletes them.
        var path = Path.Combine(Path.GetTempPath(), "projectflow-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A new agent on the shared API stand-in; the credential is set directly, as setup is refused.</summary>
    public static async Task<(ProjectFlowApiClient Api, string Url)> NewAgentAsync()
    {
        var api = new ProjectFlowApiClient();
        api.SetCredentials(Guid.NewGuid().ToString("N"), "secret");
        return (api, await ApiUrl.Value);
    }

    public static async Task<(Guid Id, string Key)> LinkProjectAsync(ProjectFlowApiClient api, string url, string localPath)
    {
        var key = "app-" + Guid.NewGuid().ToString("N");
        var (created, _) = await api.CreateProjectAsync(url, "App", key);
        // Setting the local path is what links the project to this agent; it is not made current.
        await api.SetAgentProjectLocalPathAsync(url, created!.Id, localPath);
        return (created.Id, key);
    }

    public static async Task<AgentSettingsService> SettingsForAsync(string apiUrl)
    {
        // Each settings file lives in its own new folder and holds only the API URL.
        var settings = new AgentSettingsService(Path.Combine(NewDirectory(), "agent.settings.json"));
        await settings.SaveAsync(new AgentSettings { ApiUrl = apiUrl });
        return settings;
    }

    public static string NewRepository(params (string Path, string Content)[] files)
    {
        var repo = NewDirectory();
        GitWatcherService.RunGit(repo, "init -q");
        foreach (var (path, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(repo, path))!);
            File.WriteAllText(Path.Combine(repo, path), content);
        }
        GitWatcherService.RunGit(repo, "add -A");
        // The identity is passed with -c so the commit works even where no git user is configured.
        GitWatcherService.RunGit(repo, "-c user.name=Teste -c user.email=teste@example.com commit -q -m inicial");
        return repo;
    }

    public static string ClosedPortUrl()
    {
        // Port 0 lets the OS pick a free port, and stopping the listener right away leaves it
        // closed, so requests to it fail to connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    private static async Task<string> StartApiAsync()
    {
        // Port 0 again lets the OS choose, and app.Urls then reports the address actually bound.
        var app = ProjectFlowApiStub.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return app.Urls.First();
    }
}
