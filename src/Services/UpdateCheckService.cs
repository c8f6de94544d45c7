using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;

namespace ProjectFlow.Agent.Services;

/// <summary>
/// Consulta o feed de "última versão" (URL lida do metadado "UpdateFeedUrl"
/// do assembly) e compara pelo campo "build" com o build atual
/// (AgentVersionInfo.BuildNumber).
///
/// Falhas de rede/feed são SILENCIOSAS (null): sem internet ou feed fora do
/// ar, o app sobe normalmente — um feed ruim nunca é barreira para o usuário.
/// </summary>
public sealed class UpdateCheckService
{
    /// <summary>
    /// Shared client for the process; the 10-second timeout makes a hung feed fail into the silent
    /// null path.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string? _feedUrl;
    private readonly int _currentBuild;

    public UpdateCheckService()
    {
        _feedUrl = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == "UpdateFeedUrl")?.Value;
        _currentBuild = AgentVersionInfo.BuildNumber;
    }

    /// <summary>Retorna info da nova versão, ou null caso contrário (atualizada,
    /// feed indisponível ou URL vazia).</summary>
    public async Task<AgentUpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        // Without a feed URL or a positive build number there is nothing to compare, so no request
        // is made.
        if (string.IsNullOrWhiteSpace(_feedUrl) || _currentBuild <= 0)
        {
            return null;
        }

        try
        {
            var latest = await Http.GetFromJsonAsync<LatestJson>(_feedUrl, ct);
            // Only a strictly higher build with a download URL counts as an update; an equal build
            // is up to date.
            if (latest is null || latest.Build <= _currentBuild || string.IsNullOrWhiteSpace(latest.Url))
            {
                return null;
            }

            // Feeds without a version label fall back to text such as "build 42".
            return new AgentUpdateInfo(latest.Version ?? $"build {latest.Build}", latest.Build, latest.Url);
        }
        catch
        {
            return null;
        }
    }

    private sealed record LatestJson(string? Version, int Build, string? Url);
}

/// <summary>Nova versão disponível.</summary>
public sealed record AgentUpdateInfo(string Version, int Build, string InstallerUrl);
