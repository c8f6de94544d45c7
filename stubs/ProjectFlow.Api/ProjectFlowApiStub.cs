// Stand-in for the ProjectFlow project API, which cannot be reached here: an in-memory ASP.NET Core
// minimal API written from ProjectFlowApiClient's calls. The agent is its X-Client-Id header. The
// credential routes are the licence check, and this stand-in always refuses them.
namespace ProjectFlow.Api;

public static class ProjectFlowApiStub
{
    private const int MaxContextEntriesPerRequest = 200;

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Bodies of 4096 bytes and more arrive gzip-compressed.
        builder.Services.AddRequestDecompression();
        var app = builder.Build();
        app.UseRequestDecompression();

        var store = new Store();

        app.MapGet("/health", () => Results.Ok());

        app.MapPost("/agent-credentials/activate", () => Message(403, "Esta credencial não pode ser ativada."));
        app.MapGet("/agent-credentials/whoami", () => Message(401, "Credencial não reconhecida."));

        var projects = app.MapGroup("/projects").AddEndpointFilter(RequireCredential);

        projects.MapPost("", (CreateProjectRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.ProjectKey))
                return Message(400, "Informe o nome e a chave do projeto.");

            var key = request.ProjectKey.Trim();
            lock (store)
            {
                if (store.Projects.Values.Any(p => p.Key == key))
                    return Message(409, $"Já existe um projeto com a chave \"{key}\".");

                var project = new Project(Guid.NewGuid(), request.Name.Trim(), key);
                store.Projects[project.Id] = project;
                return Results.Ok(new ProjectResponse(project.Id, project.Name, project.Key));
            }
        });

        projects.MapGet("/verify/{key}", (string key) =>
        {
            lock (store)
            {
                var project = store.Projects.Values.FirstOrDefault(p => p.Key == key);
                return Results.Ok(project is null
                    ? new VerifyResponse(false, null, null, null, null)
                    : new VerifyResponse(true, project.Id, project.Key, project.Name, null));
            }
        });

        projects.MapGet("/{id:guid}/snapshot", (Guid id) =>
        {
            lock (store)
            {
                if (!store.Projects.TryGetValue(id, out var project))
                    return ProjectNotFound();

                return Results.Ok(new SnapshotResponse(
                    project.Id,
                    project.Name,
                    null,
                    project.Context.ToList(),
                    Enumerable.Reverse(project.Entries).ToList(),
                    DateTime.UtcNow,
                    project.Entries.Count));
            }
        });

        projects.MapPost("/{id:guid}/entries", (Guid id, EntryRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Title))
                return Message(400, "Informe o título da entrada.");

            lock (store)
            {
                if (!store.Projects.TryGetValue(id, out var project))
                    return ProjectNotFound();

                var entry = new Entry(Guid.NewGuid(), request.Title.Trim(), request.Description, DateTime.UtcNow);
                project.Entries.Add(entry);
                return Results.Ok(entry);
            }
        });

        projects.MapPost("/{id:guid}/context", (Guid id, List<ContextItem> items) =>
        {
            if (items.Count > MaxContextEntriesPerRequest)
                return Message(400, $"ContextEntries cannot have more than {MaxContextEntriesPerRequest} items");

            lock (store)
            {
                if (!store.Projects.TryGetValue(id, out var project))
                    return ProjectNotFound();

                // An entry replaces the stored one of the same file, namespace and class.
                foreach (var item in items)
                {
                    project.Context.RemoveAll(c => c.File == item.File && c.Namespace == item.Namespace && c.Class == item.Class);
                    project.Context.Add(item);
                }

                return Results.Ok();
            }
        });

        projects.MapPost("/{id:guid}/context/prune", (Guid id, PruneRequest request) =>
        {
            var existing = (request.ExistingFiles ?? []).ToHashSet();
            lock (store)
            {
                if (!store.Projects.TryGetValue(id, out var project))
                    return ProjectNotFound();

                project.Context.RemoveAll(c => !existing.Contains(c.File));
                return Results.Ok();
            }
        });

        projects.MapDelete("/{id:guid}/purge", (Guid id) =>
        {
            lock (store)
            {
                if (!store.Projects.Remove(id))
                    return ProjectNotFound();

                store.Links.RemoveAll(l => l.ProjectId == id);
                return Results.NoContent();
            }
        });

        var agentProjects = app.MapGroup("/agent-projects").AddEndpointFilter(RequireCredential);

        agentProjects.MapGet("", (HttpContext context) =>
        {
            var agent = AgentOf(context);
            lock (store)
            {
                return Results.Ok(store.Links
                    .Where(l => l.ClientId == agent)
                    .Select(l => ToLocalProject(l, store.Projects[l.ProjectId]))
                    .ToList());
            }
        });

        agentProjects.MapPut("/{id:guid}", (Guid id, LocalPathRequest request, HttpContext context) =>
        {
            var agent = AgentOf(context);
            lock (store)
            {
                if (!store.Projects.TryGetValue(id, out var project))
                    return ProjectNotFound();

                var link = store.FindLink(agent, id);
                if (link is null)
                {
                    link = new Link(agent, id);
                    store.Links.Add(link);
                }

                link.LocalPath = request.LocalPath ?? string.Empty;
                return Results.Ok(ToLocalProject(link, project));
            }
        });

        agentProjects.MapPut("/{id:guid}/current", (Guid id, HttpContext context) =>
        {
            var agent = AgentOf(context);
            lock (store)
            {
                if (store.FindLink(agent, id) is null)
                    return LinkNotFound();

                foreach (var link in store.Links.Where(l => l.ClientId == agent))
                    link.IsCurrent = link.ProjectId == id;
                return Results.NoContent();
            }
        });

        agentProjects.MapPut("/{id:guid}/last-commit", (Guid id, LastCommitRequest request, HttpContext context) =>
        {
            lock (store)
            {
                if (store.FindLink(AgentOf(context), id) is not { } link)
                    return LinkNotFound();

                link.LastCommitHash = request.CommitHash;
                link.LastSyncAt = DateTime.UtcNow;
                return Results.NoContent();
            }
        });

        agentProjects.MapDelete("/{id:guid}", (Guid id, HttpContext context) =>
        {
            lock (store)
            {
                if (store.FindLink(AgentOf(context), id) is not { } link)
                    return LinkNotFound();

                store.Links.Remove(link);
                return Results.NoContent();
            }
        });

        return app;
    }

    private static async ValueTask<object?> RequireCredential(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var headers = context.HttpContext.Request.Headers;
        if (string.IsNullOrWhiteSpace(headers["X-Client-Id"]) || string.IsNullOrWhiteSpace(headers["X-Client-Secret"]))
            return Message(401, "Credencial do agente ausente.");

        return await next(context);
    }

    private static string AgentOf(HttpContext context) => context.Request.Headers["X-Client-Id"].ToString();

    private static IResult Message(int statusCode, string message) => Results.Json(new { message }, statusCode: statusCode);

    private static IResult ProjectNotFound() => Message(404, "Projeto não encontrado.");

    private static IResult LinkNotFound() => Message(404, "Projeto não vinculado a este agente.");

    private static LocalProjectResponse ToLocalProject(Link link, Project project) =>
        new(project.Id, project.Name, project.Key, link.LocalPath, link.LastSyncAt, link.LastCommitHash, link.IsCurrent);

    private sealed class Store
    {
        public Dictionary<Guid, Project> Projects { get; } = new();
        public List<Link> Links { get; } = new();

        public Link? FindLink(string clientId, Guid projectId) =>
            Links.FirstOrDefault(l => l.ClientId == clientId && l.ProjectId == projectId);
    }

    private sealed record Project(Guid Id, string Name, string Key)
    {
        public List<Entry> Entries { get; } = new();
        public List<ContextItem> Context { get; } = new();
    }

    private sealed record Link(string ClientId, Guid ProjectId)
    {
        public string LocalPath { get; set; } = string.Empty;
        public DateTime? LastSyncAt { get; set; }
        public string? LastCommitHash { get; set; }
        public bool IsCurrent { get; set; }
    }

    public sealed record ContextItem(string Namespace, string Class, string File, int LineStart, int LineEnd, List<string> References, List<string> Snapshot);

    public sealed record Entry(Guid Id, string Title, string? Description, DateTime CreatedAt);

    public sealed record CreateProjectRequest(string? Name, string? ProjectKey, string? FolderStructurePath);

    public sealed record EntryRequest(string? Title, string? Description);

    public sealed record PruneRequest(List<string>? ExistingFiles);

    public sealed record LocalPathRequest(string? LocalPath);

    public sealed record LastCommitRequest(string? CommitHash);

    public sealed record ProjectResponse(Guid Id, string Name, string ProjectKey);

    public sealed record VerifyResponse(bool IsRegistered, Guid? ProjectId, string? ProjectKey, string? Name, string? Message);

    public sealed record LocalProjectResponse(Guid ProjectId, string Name, string ProjectKey, string LocalPath, DateTime? LastSyncAt, string? LastCommitHash, bool IsCurrent);

    public sealed record SnapshotResponse(
        Guid ProjectId,
        string ProjectName,
        string? ProjectDescription,
        List<ContextItem> ContextEntries,
        List<Entry> RecentEntries,
        DateTime GeneratedAt,
        int TotalEntries);
}
