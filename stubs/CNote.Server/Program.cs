// Stand-in for the CNote server, for tries and tests on machines without the real one: it is not
// the CNote server. It keeps accounts (from --user email:password:Name, repeatable), workspaces,
// documents and attachments in memory, and answers the REST calls under /api/v1/, the /signin
// page and the realtime socket that ../shared/DESIGN.md lists, and no others. Repositories are
// real bare clones that the git program makes of the SSH remote it is given.
//   dotnet run --project stubs/CNote.Server -- --urls http://127.0.0.1:5080 --user ada@example.com:secret:Ada
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using CNote.Server;
using Microsoft.AspNetCore.StaticFiles;

var store = new Store();
for (var i = 0; i < args.Length - 1; i++)
    if (args[i] == "--user" && args[i + 1].Split(':', 3) is [var email, var password, var name])
        store.Accounts.Add(new(Guid.NewGuid().ToString(), email, password, name));
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var realtime = new Realtime(store);
var clones = Directory.CreateTempSubdirectory("cnote-server-").FullName;
var types = new FileExtensionContentTypeProvider();
const int AttachmentLimit = 20 * 1024 * 1024;

app.UseWebSockets();
app.Use(async (context, next) =>
{
    try { await next(); }
    catch (Refusal refusal) { context.Response.StatusCode = refusal.Status; await context.Response.WriteAsJsonAsync(new { error = refusal.Message }); }
    catch (Exception exception) when (exception is JsonException or BadHttpRequestException or InvalidOperationException or KeyNotFoundException)
    { context.Response.StatusCode = 400; await context.Response.WriteAsJsonAsync(new { error = "Malformed request" }); }
});
app.Map("/api/v1/realtime/socket.io/", realtime.RunAsync);
var api = app.MapGroup("/api/v1");
async Task<JsonElement> Body(HttpRequest request) => await request.ReadFromJsonAsync<JsonElement>();
object Person(Account a) => new { id = a.Id, email = a.Email, name = a.Name };

// Protocol and accounts
api.MapGet("protocol", () => new { version = "1.1.0", rest = "/api/v1", websocket = "/api/v1/realtime/socket.io/", capabilities = new[] { "attachments-v1" } });
api.MapGet("auth/config", () => new { identity_origin = (string?)null });
api.MapPost("auth/token", async (HttpRequest request) =>
{
    var body = await Body(request);
    var email = Store.Text(body, "email");
    var token = store.SignIn(email, body.TryGetProperty("password", out var p) ? p.GetString() ?? "" : "") ?? throw new Refusal(401, "Wrong email or password");
    return new { access_token = token, expires_in = (int)Store.Lifetime.TotalSeconds, user = Person(store.Find(email)!) };
});
api.MapGet("me", (HttpRequest request) => Person(store.Caller(request)));
api.MapPost("logout", (HttpRequest request) => { store.Caller(request); store.SignOut(Store.Bearer(request)!); return new { }; });

// Workspaces and their documents
api.MapGet("workspaces", (HttpRequest request) =>
{
    var caller = store.Caller(request);
    lock (store.Gate) return store.Workspaces.Values.Where(w => w.Roles.ContainsKey(caller.Id)).Select(w => new { id = w.Id, name = w.Name, role = w.Roles[caller.Id] }).ToArray();
});
api.MapPost("workspaces", async (HttpRequest request) =>
{
    var caller = store.Caller(request); var name = Store.Text(await Body(request), "name");
    var space = new Space(Guid.NewGuid().ToString(), name);
    space.Roles[caller.Id] = "owner";
    lock (store.Gate) store.Workspaces[space.Id] = space;
    return new { id = space.Id, name, role = "owner" };
});
api.MapGet("workspaces/{ws}/documents", (HttpRequest request, string ws) =>
{
    var caller = store.Caller(request);
    lock (store.Gate)
    {
        store.Member(caller, ws);
        return store.Documents.Values.Where(d => d.Workspace == ws).Select(d => new { id = d.Id, path = d.Path, kind = d.Kind, body = d.Body, updated = d.Updated }).ToArray();
    }
});
api.MapPost("workspaces/{ws}/documents", async (HttpRequest request, string ws) =>
{
    var caller = store.Caller(request); var body = await Body(request);
    var path = Store.Text(body, "path"); var kind = Store.Text(body, "kind");
    if (kind is not ("note" or "board")) throw new Refusal(400, "kind is note or board");
    var document = new Document(Guid.NewGuid().ToString(), ws, path, kind, kind == "board" ? "{\"strokes\":[]}" : "");
    lock (store.Gate)
    {
        store.Member(caller, ws, "editor");
        if (store.Documents.Values.Any(d => d.Workspace == ws && d.Path == path)) throw new Refusal(409, "A document already has that path");
        store.Documents[document.Id] = document;
    }
    await realtime.CatalogAsync(ws);
    return new { id = document.Id };
});
api.MapPatch("documents/{id}", async (HttpRequest request, string id) =>
{
    var caller = store.Caller(request); var path = Store.Text(await Body(request), "path");
    Document document;
    lock (store.Gate)
    {
        document = store.Document(caller, id, "editor");
        if (store.Documents.Values.Any(d => d.Workspace == document.Workspace && d.Path == path && d != document)) throw new Refusal(409, "A document already has that path");
        document.Path = path; document.Updated = DateTime.UtcNow.ToString("O");
    }
    await realtime.CatalogAsync(document.Workspace);
    return new { };
});
api.MapDelete("documents/{id}", async (HttpRequest request, string id) =>
{
    var caller = store.Caller(request);
    Document document;
    lock (store.Gate) { document = store.Document(caller, id, "editor"); store.Documents.Remove(id); }
    await realtime.CatalogAsync(document.Workspace);
    return new { };
});
api.MapGet("workspaces/{ws}/export", (HttpRequest request, string ws) =>
{
    var caller = store.Caller(request);
    using var zip = new MemoryStream();
    string name;
    lock (store.Gate)
    {
        name = store.Member(caller, ws).Space.Name;
        using var archive = new ZipArchive(zip, ZipArchiveMode.Create, true);
        foreach (var document in store.Documents.Values.Where(d => d.Workspace == ws))
            using (var entry = archive.CreateEntry(document.Path).Open()) entry.Write(Encoding.UTF8.GetBytes(document.Body));
    }
    return Results.File(zip.ToArray(), "application/zip", name + ".zip");
});

// Members
api.MapGet("workspaces/{ws}/members", (HttpRequest request, string ws) =>
{
    var caller = store.Caller(request);
    lock (store.Gate)
        return store.Member(caller, ws).Space.Roles.Select(r => new { id = r.Key, email = store.Accounts.First(a => a.Id == r.Key).Email, role = r.Value }).ToArray();
});
string Role(JsonElement body, bool removable) => Store.Text(body, "role") is var role && (Store.Roles.Contains(role) || removable && role == "remove") ? role : throw new Refusal(400, "Unknown role");
api.MapPost("workspaces/{ws}/members", async (HttpRequest request, string ws) =>
{
    var caller = store.Caller(request); var body = await Body(request);
    var email = Store.Text(body, "email"); var role = Role(body, false);
    lock (store.Gate)
    {
        var space = store.Member(caller, ws, "owner").Space;
        space.Roles[(store.Find(email) ?? throw new Refusal(404, "No account has that email")).Id] = role;
    }
    return new { };
});
api.MapPatch("workspaces/{ws}/members/{id}", async (HttpRequest request, string ws, string id) =>
{
    var caller = store.Caller(request); var role = Role(await Body(request), true);
    lock (store.Gate)
    {
        var space = store.Member(caller, ws, "owner").Space;
        if (!space.Roles.ContainsKey(id)) throw new Refusal(404, "No such member");
        if (role == "remove") space.Roles.Remove(id); else space.Roles[id] = role;
    }
    return new { };
});

// Attachments
api.MapPut("workspaces/{ws}/attachments/{id}", async (HttpRequest request, string ws, string id, string? name) =>
{
    var caller = store.Caller(request);
    if (!Guid.TryParseExact(id, "D", out _)) throw new Refusal(400, "Attachment ids are GUIDs");
    name = Path.GetFileName(name ?? "");
    if (name.Length == 0) throw new Refusal(400, "'name' is required");
    lock (store.Gate) store.Member(caller, ws, "editor");
    using var data = new MemoryStream();
    await request.Body.CopyToAsync(data);
    if (data.Length is 0 or > AttachmentLimit) throw new Refusal(413, "Attachments must be between 1 byte and 20 MiB");
    var mime = types.TryGetContentType(name, out var type) ? type : "application/octet-stream";
    lock (store.Gate) store.Attachments[ws + "/" + id] = new(ws, name, mime, data.ToArray());
    return Results.Created();
});
Attachment Stored(HttpRequest request, string ws, string id)
{
    var caller = store.Caller(request);
    lock (store.Gate)
    {
        store.Member(caller, ws);
        return store.Attachments.GetValueOrDefault(ws + "/" + id) ?? throw new Refusal(404, "No such attachment");
    }
}
api.MapGet("workspaces/{ws}/attachments/{id}", (HttpRequest request, string ws, string id) => Results.Bytes(Stored(request, ws, id).Data, "application/octet-stream"));
api.MapGet("workspaces/{ws}/attachments/{id}/metadata", (HttpRequest request, string ws, string id) => { var a = Stored(request, ws, id); return new { name = a.Name, mime = a.Mime }; });

// Repositories
api.MapGet("workspaces/{ws}/repositories", (HttpRequest request, string ws) =>
{
    var caller = store.Caller(request);
    lock (store.Gate) return store.Member(caller, ws).Space.Repositories.Select(id => store.Repositories[id].Json).ToArray();
});
api.MapPost("workspaces/{ws}/repositories", async (HttpRequest request, string ws) =>
{
    var caller = store.Caller(request); var body = await Body(request);
    var name = Store.Text(body, "name");
    var remote = Git.Remote(Store.Text(body, "remote_url")) ?? throw new Refusal(400, "Use ssh://user@host:port/repo.git or user@host:port/repo.git");
    lock (store.Gate) store.Member(caller, ws, "owner");
    var id = Guid.NewGuid().ToString();
    var repository = new Repository(id, name, remote, Path.Combine(clones, id));
    await Git.RunAsync(null, ["clone", "--bare", "--", remote, repository.Folder]);
    await Git.RefreshAsync(repository);
    lock (store.Gate)
    {
        store.Repositories[id] = repository;
        store.Member(caller, ws, "owner").Space.Repositories.Add(id);
    }
    return repository.Json;
});
api.MapPut("workspaces/{ws}/repositories/{id}", (HttpRequest request, string ws, string id) =>
{
    var caller = store.Caller(request);
    lock (store.Gate) { var space = store.Member(caller, ws, "owner").Space; store.Reach(caller, id); space.Repositories.Add(id); }
    return new { };
});
api.MapDelete("workspaces/{ws}/repositories/{id}", (HttpRequest request, string ws, string id) =>
{
    var caller = store.Caller(request);
    lock (store.Gate) if (!store.Member(caller, ws, "owner").Space.Repositories.Remove(id)) throw new Refusal(404, "No such repository");
    return new { };
});
api.MapGet("repositories", (HttpRequest request) =>
{
    var caller = store.Caller(request);
    lock (store.Gate)
        return store.Workspaces.Values.Where(w => w.Roles.ContainsKey(caller.Id)).SelectMany(w => w.Repositories).Distinct().Select(id => store.Repositories[id].Json).ToArray();
});
Repository Reach(HttpRequest request, string id, string needed = "viewer") { var caller = store.Caller(request); lock (store.Gate) return store.Reach(caller, id, needed); }
string Commit(string? commit) => commit is not null && Git.Commit().IsMatch(commit) ? commit : throw new Refusal(400, "commit is 40 hex digits");
api.MapPost("repositories/{id}/fetch", async (HttpRequest request, string id) =>
{
    var repository = Reach(request, id, "owner");
    await Git.FetchAsync(repository);
    return new { head = repository.Head };
});
api.MapGet("repositories/{id}/files", async (HttpRequest request, string id) =>
{
    var repository = Reach(request, id);
    if (repository.Head.Length == 0) return Array.Empty<object>();
    var files = new List<object>();
    foreach (var path in await Git.PathsAsync(repository.Folder, repository.Head))
        files.Add(new { path, content = Convert.ToBase64String(await Git.RunAsync(repository.Folder, ["show", $"{repository.Head}:{path}"])) });
    return files.ToArray();
});
api.MapGet("repositories/{id}/refs", async (HttpRequest request, string id) =>
{
    var repository = Reach(request, id);
    var lines = await Git.TextAsync(repository.Folder, "for-each-ref", "--format=%(refname:short) %(objectname)", "refs/heads", "refs/tags");
    return lines.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(' ')).Select(p => new { @ref = p[0], commit = p[1] }).ToArray();
});
api.MapGet("repositories/{id}/tree", async (HttpRequest request, string id, string? commit) =>
    new { paths = await Git.PathsAsync(Reach(request, id).Folder, Commit(commit)) });
api.MapGet("repositories/{id}/file", async (HttpRequest request, string id, string? commit, string? path) =>
{
    var repository = Reach(request, id);
    if (string.IsNullOrEmpty(path)) throw new Refusal(400, "'path' is required");
    return new { content = Encoding.UTF8.GetString(await Git.RunAsync(repository.Folder, ["show", $"{Commit(commit)}:{path}"], 404)) };
});
api.MapPost("repositories/{id}/push", async (HttpRequest request, string id) =>
{
    var caller = store.Caller(request); var body = await Body(request);
    var branch = Store.Text(body, "branch"); var message = Store.Text(body, "message");
    var files = new List<(string, byte[])>();
    Repository repository;
    lock (store.Gate)
    {
        repository = store.Reach(caller, id);
        foreach (var file in body.GetProperty("files").EnumerateArray())
        {
            var attachment = store.Attachments.FirstOrDefault(a => a.Key.EndsWith("/" + Store.Text(file, "attachmentId"))).Value ?? throw new Refusal(404, "No such attachment");
            var space = store.Member(caller, attachment.Workspace, "editor").Space;
            if (!space.Repositories.Contains(id)) throw new Refusal(403, "The repository is not linked to that workspace");
            files.Add((Store.Text(file, "fileName"), attachment.Data));
        }
    }
    if (files.Count == 0) throw new Refusal(400, "No files to push");
    return new { commit = await Git.PushAsync(repository, branch, message, caller, files) };
});

// The sign-in page whose session cookie ServerSignIn reads
const string Form = "<!doctype html><title>Sign in</title><h1>Sign in to CNote</h1><p>{0}</p><form method=post action=/signin>"
    + "<label>Email <input name=email type=email required></label><br><label>Password <input name=password type=password required></label><br><button>Sign in</button></form>";
app.MapGet("/signin", () => Results.Content(string.Format(Form, ""), "text/html"));
app.MapPost("/signin", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    if (store.SignIn(form["email"].ToString(), form["password"].ToString()) is not { } token)
        return Results.Content(string.Format(Form, "Wrong email or password."), "text/html", null, 401);
    context.Response.Cookies.Append("cp_session", token, new CookieOptions { HttpOnly = true, Path = "/", Secure = context.Request.IsHttps, SameSite = SameSiteMode.Lax });
    return Results.Content($"<!doctype html><title>Signed in</title><p>Signed in as {WebUtility.HtmlEncode(store.ByToken(token)!.Name)}.</p>", "text/html");
});

app.Run();
