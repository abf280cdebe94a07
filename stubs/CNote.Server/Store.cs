// Stand-in for the CNote server (see Program.cs): the accounts, workspaces, documents,
// attachments and repositories it keeps in memory, and the checks of who may do what.
using System.Security.Cryptography;
using System.Text.Json;

namespace CNote.Server;

public sealed class Refusal(int status, string message) : Exception(message) { public int Status => status; }

public sealed record Account(string Id, string Email, string Password, string Name);
public sealed class Space(string id, string name)
{
    public string Id => id; public string Name => name;
    public Dictionary<string, string> Roles { get; } = []; // account id → role
    public HashSet<string> Repositories { get; } = [];
}
public sealed class Document(string id, string workspace, string path, string kind, string body)
{
    public string Id => id; public string Workspace => workspace;
    public string Path { get; set; } = path; public string Kind => kind;
    public string Body { get; set; } = body; public string Updated { get; set; } = DateTime.UtcNow.ToString("O");
}
public sealed record Attachment(string Workspace, string Name, string Mime, byte[] Data);
public sealed class Repository(string id, string name, string remote, string folder)
{
    public string Id => id; public string Name => name; public string Remote => remote; public string Folder => folder;
    public string Head { get; set; } = ""; public int FileCount { get; set; }
    public object Json => new { id, name, remote, head = Head, file_count = FileCount };
}

public sealed class Store
{
    public static readonly string[] Roles = ["viewer", "editor", "owner"];
    public readonly object Gate = new();
    public readonly List<Account> Accounts = [];
    readonly Dictionary<string, (string Account, DateTime Expires)> tokens = [];
    public readonly Dictionary<string, Space> Workspaces = [];
    public readonly Dictionary<string, Document> Documents = [];
    public readonly Dictionary<string, Attachment> Attachments = []; // "workspace/id"
    public readonly Dictionary<string, Repository> Repositories = [];
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);

    public Account? Find(string email) => Accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public string? SignIn(string email, string password)
    {
        lock (Gate)
        {
            if (Find(email) is not { } account || account.Password != password) return null;
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            tokens[token] = (account.Id, DateTime.UtcNow + Lifetime);
            return token;
        }
    }
    public void SignOut(string token) { lock (Gate) tokens.Remove(token); }

    public Account? ByToken(string? token)
    {
        lock (Gate)
            return token is not null && tokens.TryGetValue(token, out var entry) && entry.Expires > DateTime.UtcNow
                ? Accounts.First(a => a.Id == entry.Account) : null;
    }

    public static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : null;
    }

    /// <summary>The caller of a REST request, from its Bearer token: 401 without a valid one.</summary>
    public Account Caller(HttpRequest request) => ByToken(Bearer(request)) ?? throw new Refusal(401, "Sign in first");

    /// <summary>The workspace and the caller's role in it; 404 where the caller is no member,
    /// 403 where the role is below the one needed. Call inside the gate.</summary>
    public (Space Space, string Role) Member(Account account, string workspace, string needed = "viewer")
    {
        if (!Workspaces.TryGetValue(workspace, out var space) || !space.Roles.TryGetValue(account.Id, out var role))
            throw new Refusal(404, "No such workspace");
        if (Array.IndexOf(Roles, role) < Array.IndexOf(Roles, needed))
            throw new Refusal(403, needed == "owner" ? "Only owners can do this" : "This workspace is read only for you");
        return (space, role);
    }

    /// <summary>A document of a workspace where the caller has the role needed. Call inside the gate.</summary>
    public Document Document(Account account, string id, string needed)
    {
        if (!Documents.TryGetValue(id, out var document)) throw new Refusal(404, "No such document");
        Member(account, document.Workspace, needed);
        return document;
    }

    /// <summary>A repository the caller reaches through a workspace it is linked to, with the
    /// role needed there. Call inside the gate.</summary>
    public Repository Reach(Account account, string id, string needed = "viewer")
    {
        if (!Repositories.TryGetValue(id, out var repository)) throw new Refusal(404, "No such repository");
        var roles = Workspaces.Values.Where(w => w.Repositories.Contains(id) && w.Roles.ContainsKey(account.Id)).Select(w => w.Roles[account.Id]).ToArray();
        if (roles.Length == 0) throw new Refusal(404, "No such repository");
        if (!roles.Any(r => Array.IndexOf(Roles, r) >= Array.IndexOf(Roles, needed))) throw new Refusal(403, "Only owners can do this");
        return repository;
    }

    public static string Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString()!.Trim() is { Length: > 0 } text
            ? text : throw new Refusal(400, $"'{name}' is required");
}
