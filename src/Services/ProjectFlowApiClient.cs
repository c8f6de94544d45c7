using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ProjectFlow.Agent.Models;
using ProjectFlow.Agent.Models.Context;
using ContextEntry = ProjectFlow.Agent.Models.Context.ContextEntry;

namespace ProjectFlow.Agent.Services;

/// <summary>
/// There is a single HttpClient for the lifetime of this instance. The credentials are mutable
/// state read per request, and they are attached only when non-blank.
/// </summary>
public sealed class ProjectFlowApiClient
{
    private const int CompressionThresholdBytes = 4096;
    private readonly HttpClient _httpClient = new();
    private string? _clientId;
    private string? _clientSecret;

    /// <summary>
    /// Null or blank values cause the credential headers to be left off later requests. They are
    /// not validated here.
    /// </summary>
    public void SetCredentials(string? clientId, string? clientSecret)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
    }

    /// <summary>
    /// Constrói um request com as credenciais do agente anexadas apenas quando
    /// preenchidas. Quando o agente ainda não foi vinculado, o request sai sem os
    /// headers de credenciais.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        // The fields are copied to locals so that a concurrent SetCredentials call cannot change a
        // value between the whitespace check and the header write. A null, empty or
        // whitespace-only value simply leaves that header off.
        var clientId = _clientId;
        var clientSecret = _clientSecret;
        if (!string.IsNullOrWhiteSpace(clientId))
            request.Headers.Add("X-Client-Id", clientId);
        if (!string.IsNullOrWhiteSpace(clientSecret))
            request.Headers.Add("X-Client-Secret", clientSecret);
        return request;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, CancellationToken ct)
    {
        // The request is disposed when this method returns, but the response is not. Callers own
        // the returned HttpResponseMessage and must dispose it.
        using var request = CreateRequest(method, url);
        return await _httpClient.SendAsync(request, ct);
    }

    private async Task<HttpResponseMessage> SendJsonAsync<T>(HttpMethod method, string url, T payload, CancellationToken ct)
    {
        using var request = CreateRequest(method, url);
        request.Content = CreateJsonContent(payload);
        return await _httpClient.SendAsync(request, ct);
    }

    /// <summary>
    /// Serializa o payload como JSON e, a partir de <see cref="CompressionThresholdBytes"/>,
    /// comprime com gzip e marca <c>Content-Encoding: gzip</c>. Payloads menores vão sem
    /// compressão.
    /// </summary>
    private static HttpContent CreateJsonContent<T>(T payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        // The threshold is measured on the serialized UTF-8 bytes, not on the object. A payload of
        // 4095 bytes goes out as plain JSON and one of 4096 bytes goes out gzip-compressed, so the
        // server must accept both encodings.
        if (bytes.Length < CompressionThresholdBytes)
        {
            return new ByteArrayContent(bytes)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
            };
        }

        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
        {
            gzip.Write(bytes);
        }

        // Payloads of 4096 bytes or more get here. The GZipStream must be disposed (the using
        // block ends) before ToArray, or the gzip footer and the last compressed block are missing
        // from the buffer. leaveOpen keeps the MemoryStream usable after the gzip stream is
        // disposed.
        return new ByteArrayContent(buffer.ToArray())
        {
            Headers =
            {
                ContentType = new MediaTypeHeaderValue("application/json"),
                ContentEncoding = { "gzip" },
            },
        };
    }

    private static string Normalize(string url) => url.Trim().TrimEnd('/');

    private static string Url(string baseUrl, string path) => Normalize(baseUrl) + path;

    /// <summary>
    /// Tenta extrair a mensagem amigável retornada pela API ([message]) em respostas de erro.
    /// </summary>
    private static string ExtractFriendlyMessage(string body, HttpStatusCode statusCode)
    {
        // Only JsonException is caught. A body that parses but whose root is not an object (an
        // array, for example) makes TryGetProperty throw InvalidOperationException, which reaches
        // the caller's catch.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var msgEl) &&
                msgEl.ValueKind == JsonValueKind.String)
            {
                var msg = msgEl.GetString();
                if (!string.IsNullOrWhiteSpace(msg))
                    return msg!;
            }
        }
        catch (JsonException)
        {
            // resposta não é JSON válido: cai no fallback
        }

        // Example: a non-JSON 502 response produces "Não foi possível completar a operação (código
        // 502)."
        return $"Não foi possível completar a operação (código {(int)statusCode}).";
    }

    public async Task<bool> TestConnectionAsync(string baseUrl, CancellationToken ct = default)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, Url(baseUrl, "/health"), ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any exception, cancellation included, is treated as unreachable.
            return false;
        }
    }

    /// <summary>
    /// Cria o projeto na API informando nome e chave.
    ///
    /// <para>Em resposta de erro, <c>Exception</c> traz a mensagem amigável da API; em falha de
    /// conexão, uma mensagem genérica.</para>
    /// </summary>
    public async Task<(ProjectResponse? Project, string? Exception)> CreateProjectAsync(
        string baseUrl, string name, string projectKey, CancellationToken ct = default)
    {
        try
        {
            var request = new
            {
                name,
                projectKey,
                folderStructurePath = string.Empty,
            };

            using var response = await SendJsonAsync(HttpMethod.Post, Url(baseUrl, "/projects"), request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            // Diagnóstico: registra o body completo da API a cada POST /projects.
            WriteLog($"POST {baseUrl}/projects\nStatus: {(int)response.StatusCode} {response.ReasonPhrase}\nBody: {body}");
            if (!response.IsSuccessStatusCode)
            {
                return (null, ExtractFriendlyMessage(body, response.StatusCode));
            }

            // A successful response whose body is the JSON literal null yields (null, null): no
            // project and no error message, so callers must handle both being null.
            var project = JsonSerializer.Deserialize<ProjectResponse>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return (project, null);
        }
        catch (Exception ex)
        {
            WriteLog($"POST {baseUrl}/projects\nException: {ex}");
            // Every exception, including cancellation through ct and JSON deserialization errors,
            // ends up here as the same connection message. The full exception text is kept only in
            // the log.
            return (null, $"Não foi possível se conectar à API. Verifique sua conexão e tente novamente.");
        }
    }

    /// <summary>
    /// Consulta o estado de um projeto pela chave para validação em tempo real. Retorna o
    /// resultado da API ou null com a mensagem de erro se a chamada falhar.
    /// </summary>
    public async Task<(ProjectVerifyResult? Result, string? Exception)> VerifyProjectAsync(
        string baseUrl, string projectKey, CancellationToken ct = default)
    {
        try
        {
            // The project key is escaped, so a key containing "/", "?" or "#" stays one path segment.
            using var response = await SendAsync(HttpMethod.Get, Url(baseUrl, "/projects/verify/" + Uri.EscapeDataString(projectKey)), ct);
            if (!response.IsSuccessStatusCode)
            {
                // Log do erro para diagnóstico.
                var errBody = await response.Content.ReadAsStringAsync(ct);
                WriteLog($"GET /projects/verify/{projectKey} → {(int)response.StatusCode} {response.ReasonPhrase}\n{errBody}");
                return (null, ExtractFriendlyMessage(errBody, response.StatusCode));
            }

            var result = await response.Content.ReadFromJsonAsync<ProjectVerifyResult>(ct);
            return (result, null);
        }
        catch (Exception ex)
        {
            WriteLog($"GET /projects/verify/{projectKey}\nException: {ex}");
            return (null, "Não foi possível se conectar à API. Verifique sua conexão e tente novamente.");
        }
    }

    public async Task<ContextSnapshot?> GetSnapshotAsync(string baseUrl, Guid projectId, CancellationToken ct = default)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, Url(baseUrl, $"/projects/{projectId}/snapshot"), ct);
            if (!response.IsSuccessStatusCode)
                return null;

            // A non-2xx status or any exception gives null, so "no snapshot" and "request failed"
            // look the same.
            return await response.Content.ReadFromJsonAsync<ContextSnapshot>(ct);
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> RegisterEntryAsync(string baseUrl, Guid projectId, string title, string? description,
        CancellationToken ct = default)
    {
        try
        {
            var request = new { title, description };
            using var response = await SendJsonAsync(HttpMethod.Post, Url(baseUrl, $"/projects/{projectId}/entries"), request, ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lista os projetos vinculados ao agente atual.
    /// </summary>
    public async Task<List<LocalProject>> ListAgentProjectsAsync(string baseUrl, CancellationToken ct = default)
        => (await TryListAgentProjectsAsync(baseUrl, ct)).Projects;

    /// <summary>
    /// Variante que distingue falha de rede ou resposta de erro (<see cref="AgentProjectsListOutcome.Unreachable"/>),
    /// sucesso legítimo com lista possivelmente vazia (<see cref="AgentProjectsListOutcome.Success"/>)
    /// e credenciais recusadas (<see cref="AgentProjectsListOutcome.Unauthorized"/>). Diferente de
    /// <see cref="ListAgentProjectsAsync"/>, que devolve <c>[]</c> em qualquer falha.
    /// </summary>
    public async Task<(AgentProjectsListOutcome Outcome, List<LocalProject> Projects)> TryListAgentProjectsAsync(
        string baseUrl, CancellationToken ct = default)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, Url(baseUrl, "/agent-projects"), ct);
            // Both 401 and 403 count as refused credentials and are checked before the general
            // success test. Any other non-2xx status, like any exception, is reported as
            // Unreachable.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return (AgentProjectsListOutcome.Unauthorized, []);
            if (!response.IsSuccessStatusCode)
                return (AgentProjectsListOutcome.Unreachable, []);

            // A literal JSON null body deserializes to null and is turned into an empty list, so
            // Success always comes with a non-null list.
            var projects = await response.Content.ReadFromJsonAsync<List<LocalProject>>(ct) ?? [];
            return (AgentProjectsListOutcome.Success, projects);
        }
        catch
        {
            return (AgentProjectsListOutcome.Unreachable, []);
        }
    }

    /// <summary>
    /// Associa o caminho da pasta local a um projeto vinculado ao agente.
    /// </summary>
    public async Task<(LocalProject? Project, string? Error)> SetAgentProjectLocalPathAsync(
        string baseUrl, Guid projectId, string? localPath, CancellationToken ct = default)
    {
        try
        {
            var request = new { localPath };
            using var response = await SendJsonAsync(
                HttpMethod.Put, Url(baseUrl, $"/agent-projects/{projectId}"), request, ct);

            // Diagnóstico: registra o body a cada PUT (mesmo padrão de CreateProjectAsync).
            var body = await response.Content.ReadAsStringAsync(ct);
            WriteLog($"PUT {baseUrl}/agent-projects/{projectId}\nStatus: {(int)response.StatusCode} {response.ReasonPhrase}\nBody: {body}");

            if (!response.IsSuccessStatusCode)
                return (null, ExtractFriendlyMessage(body, response.StatusCode));

            var project = JsonSerializer.Deserialize<LocalProject>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return (project, null);
        }
        catch (Exception ex)
        {
            WriteLog($"PUT {baseUrl}/agent-projects/{projectId}\nException: {ex}");
            return (null, "Não foi possível se conectar à API. Verifique sua conexão e tente novamente.");
        }
    }

    /// <summary>
    /// Marca um projeto como atual para o agente.
    ///
    /// <para>Retorna <see cref="ApiCallResult"/>: se a operação falhar (rede, HTTP não-2xx,
    /// cancelamento), a mensagem de erro é registrada via <see cref="WriteLog"/>
    /// (api-client.log) e devolvida em <c>ApiCallResult.Fail(...)</c>.</para>
    /// </summary>
    public async Task<ApiCallResult> SetCurrentAgentProjectAsync(
        string baseUrl, Guid projectId, CancellationToken ct = default)
    {
        var url = Url(baseUrl, $"/agent-projects/{projectId}/current");
        try
        {
            // The PUT has no body. The project id in the path is the whole instruction.
            using var response = await SendAsync(HttpMethod.Put, url, ct);
            if (response.IsSuccessStatusCode)
                return ApiCallResult.Ok();

            var body = await response.Content.ReadAsStringAsync(ct);
            var msg = $"PUT {url}\nStatus: {(int)response.StatusCode} {response.ReasonPhrase}\nBody: {body}";
            WriteLog(msg);
            // The full technical message, with URL, status and body, goes back to the caller as
            // the failure text, not the friendly one.
            return ApiCallResult.Fail(msg);
        }
        catch (Exception ex)
        {
            var msg = $"PUT {url}\nException: {ex}";
            WriteLog(msg);
            return ApiCallResult.Fail(msg);
        }
    }

    /// <summary>
    /// Atualiza o hash do último commit processado pelo agente para o projeto.
    /// </summary>
    public async Task<bool> SetAgentProjectLastCommitAsync(
        string baseUrl, Guid projectId, string? commitHash, CancellationToken ct = default)
    {
        try
        {
            var request = new { commitHash };
            using var response = await SendJsonAsync(
                HttpMethod.Put, Url(baseUrl, $"/agent-projects/{projectId}/last-commit"), request, ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Desassocia o projeto <i>deste</i> agente (remove apenas o link, não os dados do projeto
    /// nem os vínculos de outros agentes).
    ///
    /// <para>Retorna <see cref="ApiCallResult"/>; cada falha é registrada via
    /// <see cref="WriteLog"/>.</para>
    /// </summary>
    public async Task<ApiCallResult> RemoveAgentProjectAsync(
        string baseUrl, Guid projectId, CancellationToken ct = default)
    {
        var url = Url(baseUrl, $"/agent-projects/{projectId}");
        try
        {
            using var response = await SendAsync(HttpMethod.Delete, url, ct);
            if (response.IsSuccessStatusCode)
                return ApiCallResult.Ok();

            var body = await response.Content.ReadAsStringAsync(ct);
            var msg = $"DELETE {url}\nStatus: {(int)response.StatusCode} {response.ReasonPhrase}\nBody: {body}";
            WriteLog(msg);
            return ApiCallResult.Fail(msg);
        }
        catch (Exception ex)
        {
            var msg = $"DELETE {url}\nException: {ex}";
            WriteLog(msg);
            return ApiCallResult.Fail(msg);
        }
    }

    /// <summary>
    /// Apaga o projeto inteiro do ProjectFlow (compartilhado por todos os agentes):
    /// snapshot, entradas e links de todos os agentes. Distinto de <see cref="RemoveAgentProjectAsync"/>,
    /// que apenas desassocia o projeto do agente atual.
    /// </summary>
    public async Task<ApiCallResult> PurgeProjectAsync(
        string baseUrl, Guid projectId, CancellationToken ct = default)
    {
        var url = Url(baseUrl, $"/projects/{projectId}/purge");
        try
        {
            using var response = await SendAsync(HttpMethod.Delete, url, ct);
            if (response.IsSuccessStatusCode)
                return ApiCallResult.Ok();

            var body = await response.Content.ReadAsStringAsync(ct);
            var msg = $"DELETE {url}\nStatus: {(int)response.StatusCode} {response.ReasonPhrase}\nBody: {body}";
            WriteLog(msg);
            return ApiCallResult.Fail(msg);
        }
        catch (Exception ex)
        {
            var msg = $"DELETE {url}\nException: {ex}";
            WriteLog(msg);
            return ApiCallResult.Fail(msg);
        }
    }

    /// <summary>
    /// Verifica se as credenciais informadas pertencem ao cliente master.
    /// </summary>
    public async Task<bool?> CheckIsMasterAsync(string baseUrl, string clientId, string clientSecret, CancellationToken ct = default)
    {
        try
        {
            // The credentials are passed as arguments instead of the stored ones, so candidate
            // credentials can be checked before SetCredentials is called. Headers.Add throws on a
            // null value, and that exception is swallowed into null.
            using var request = new HttpRequestMessage(HttpMethod.Get, Url(baseUrl, "/agent-credentials/whoami"));
            request.Headers.Add("X-Client-Id", clientId);
            request.Headers.Add("X-Client-Secret", clientSecret);

            using var response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadFromJsonAsync<WhoAmIResponse>(ct);
            // A null result means failure, a non-2xx status or an empty body. It cannot be told
            // apart from the flag being false.
            return body?.IsMaster;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Consulta o status da chave gravada nas configurações do agente (chamada autenticada).
    /// </summary>
    public async Task<WhoAmIResponse?> GetWhoAmIAsync(string baseUrl, CancellationToken ct = default)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, Url(baseUrl, "/agent-credentials/whoami"), ct);
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadFromJsonAsync<WhoAmIResponse>(ct);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Success is returned only on a 2xx status. Otherwise the friendly API message is returned, or
    /// the generic connection message on any exception.
    /// </summary>
    public async Task<(bool Success, string? Exception)> ActivateCredentialAsync(
        string baseUrl,
        string clientId,
        string clientSecret,
        string machineFingerprintHash,
        CancellationToken ct = default)
    {
        const string path = "/agent-credentials/activate";
        var url = Url(baseUrl, path);
        try
        {
            var payload = new { machineFingerprintHash };

            // This request is built directly rather than through CreateRequest so that the given
            // credentials are always sent, even when the stored ones differ or are empty.
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("X-Client-Id", clientId);
            request.Headers.Add("X-Client-Secret", clientSecret);
            request.Content = CreateJsonContent(payload);

            using var response = await _httpClient.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
                return (true, null);

            var body = await response.Content.ReadAsStringAsync(ct);
            WriteLog($"POST {url}\nStatus: {(int)response.StatusCode} {response.ReasonPhrase}\nBody: {body}");
            return (false, ExtractFriendlyMessage(body, response.StatusCode));
        }
        catch (Exception ex)
        {
            WriteLog($"POST {url}\nException: {ex}");
            return (false, "Não foi possível se conectar à API. Verifique sua conexão e tente novamente.");
        }
    }

    /// <summary>
    /// Resposta de GET /agent-credentials/whoami (subset relevante aos dialogs).
    /// </summary>
    public sealed record WhoAmIResponse(
        bool IsMaster,
        bool IsIssuer,
        string? Email,
        DateTime? ExpiresAt,
        int? MaxProjects,
        int? ProjectsUsed,
        bool IsTestCredential);

    /// <summary>
    /// Envia as entradas de contexto do projeto para a API como fonte de dados do contexto do LLM.
    /// </summary>
    public async Task<ApiCallResult> ApplyContextEntriesAsync(
        string baseUrl, Guid projectId, List<ContextEntry> entries, CancellationToken ct = default)
    {
        var url = Url(baseUrl, $"/projects/{projectId}/context");
        try
        {
            // The entries list is serialized directly as the JSON root array. A large list will
            // usually cross the compression threshold and go out as gzip.
            using var response = await SendJsonAsync(HttpMethod.Post, url, entries, ct);
            if (response.IsSuccessStatusCode)
                return ApiCallResult.Ok();

            var body = await response.Content.ReadAsStringAsync(ct);
            var msg = $"POST {url}\nStatus: {(int)response.StatusCode} {response.ReasonPhrase}\nBody: {body}";
            WriteLog(msg);
            return ApiCallResult.Fail(msg);
        }
        catch (Exception ex)
        {
            var msg = $"POST {url}\nException: {ex}";
            WriteLog(msg);
            return ApiCallResult.Fail(msg);
        }
    }

    /// <summary>
    /// Envia à API a lista de arquivos existentes (<paramref name="existingFiles"/>) para que ela
    /// pode o contexto armazenado do projeto.
    /// </summary>
    public async Task<ApiCallResult> PruneContextEntriesAsync(
        string baseUrl, Guid projectId, List<string> existingFiles, CancellationToken ct = default)
    {
        var url = Url(baseUrl, $"/projects/{projectId}/context/prune");
        try
        {
            // The list is wrapped as { existingFiles: [...] }. An empty list is still sent, and it
            // is up to the server how to treat it.
            var payload = new { existingFiles };
            using var response = await SendJsonAsync(HttpMethod.Post, url, payload, ct);
            if (response.IsSuccessStatusCode)
                return ApiCallResult.Ok();

            var body = await response.Content.ReadAsStringAsync(ct);
            var msg = $"POST {url}\nStatus: {(int)response.StatusCode} {response.ReasonPhrase}\nBody: {body}";
            WriteLog(msg);
            return ApiCallResult.Fail(msg);
        }
        catch (Exception ex)
        {
            var msg = $"POST {url}\nException: {ex}";
            WriteLog(msg);
            return ApiCallResult.Fail(msg);
        }
    }

    /// <summary>
    /// Every failure is appended to %AppData%\ProjectFlow\api-client.log, with the directory
    /// created on demand. Any I/O error is swallowed so that logging never breaks an API call. The
    /// file is never truncated.
    /// </summary>
    private static void WriteLog(string message)
    {
        try
        {
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ProjectFlow", "api-client.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            // The timestamp is local time, and each entry ends with a line of 60 dashes.
            File.AppendAllText(logPath, $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]\n{message}\n{new string('-', 60)}\n");
        }
        catch { }
    }
}
