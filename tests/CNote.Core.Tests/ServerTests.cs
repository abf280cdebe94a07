/*
 * Drives the core's server calls end to end against the server process that StandIn starts. Each
 * test signs in through ApiClient, usually makes its own uniquely named workspace, and then
 * exercises one area: sessions, attachment upload, offline download, socket updates, Git links,
 * pushes or member roles. The socket tests take a raw access token from a second login, because
 * the socket authenticates with the token rather than with the ApiClient.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CNote.Core.Tests;

// The core's calls to a server, through its own classes as the app uses them, against the stand-in.
public class ServerTests(StandIn server) : IClassFixture<StandIn>
{
    /// <summary>
    /// Turns anonymous objects into JsonElement payloads for socket emits.
    /// </summary>
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Each cache gets its own empty temp folder, so a read from it must come from the server.
    /// </summary>
    static LocalCache NewCache() => new(Directory.CreateTempSubdirectory().FullName);

    /// <summary>Writes a document's body as the editor does: an update over the socket.</summary>
    async Task WriteAsync(ApiClient api, string token, string id, string text)
    {
        var (socket, _) = await server.ConnectAsync(token);
        await using (socket)
            Assert.False((await socket.EmitAsync("update", Json(new { id, state = Encoding.UTF8.GetBytes(text).Select(b => (int)b) }))).TryGetProperty("error", out _));
    }

    [Fact]
    public async Task SignInListCreateAndSignOut()
    {
        using var api = new ApiClient(server.Address);
        // Discovery must advertise attachments-v1 before any sign-in.
        Assert.Contains("attachments-v1", (await api.DiscoverAsync()).Capabilities!);
        var session = await api.LoginAsync("ada@example.com", "secret");
        // Access tokens are 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", session.AccessToken);
        Assert.Equal(session.User, await api.MeAsync());
        var workspace = await StandIn.WorkspaceAsync(api);
        Assert.Equal("owner", workspace.Role);
        var id = await api.CreateAsync(workspace.Id, "Notes/Plan.md", "note");
        var note = Assert.Single(await api.NotesAsync(workspace.Id));
        // The title is derived from the path: "Notes/Plan.md" gives "Plan".
        Assert.Equal((id, "Notes/Plan.md", "note", "Plan"), (note.Id, note.Path, note.Kind, note.Title));
        await api.LogoutAsync();
        // The old token is set again explicitly, so the 401 comes from the server refusing a
        // signed-out token.
        api.Token = session.AccessToken;
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.MeAsync());
        Assert.Equal((401, "Sign in first"), (refused.Status, refused.Message));
    }

    [Fact]
    public async Task AttachmentsQueueFlushAndReadBack()
    {
        using var api = await server.SignInAsync();
        var workspace = await StandIn.WorkspaceAsync(api);
        var partition = LocalCache.Partition(api.Server, (await api.MeAsync()).Id);
        var png = new byte[] { 137, 80, 78, 71, 1, 2, 3 };
        var cache = NewCache();
        var store = new AttachmentStore(api, cache, partition);
        // Queueing stores the attachment locally first.
        var queued = await store.QueueAsync(workspace.Id, "shot.png", "image/png", png);
        // A store with an empty cache can't find it on the server before a flush.
        await Assert.ThrowsAsync<ApiException>(() => new AttachmentStore(api, NewCache(), partition).ReadAsync(workspace.Id, queued.Id));
        await store.FlushAsync();
        // After the flush the "uploads" list must exist and be empty. The ["left"] fallback makes
        // a missing entry fail instead of pass.
        Assert.Empty(await cache.ReadAsync<string[]>(partition, "uploads") ?? ["left"]);
        // A fresh cache forces this read to download from the server.
        var read = await new AttachmentStore(api, NewCache(), partition).ReadAsync(workspace.Id, queued.Id);
        Assert.Equal(png, read.Data);
        Assert.Equal(("shot.png", "image/png"), (read.Name, read.Mime));
        Assert.Equal(AttachmentStore.ImageUri(queued), AttachmentStore.ImageUri(read));
    }

    [Fact]
    public async Task OfflineDownloadCachesNotesStatesAndAttachments()
    {
        using var api = await server.SignInAsync();
        // A second login gives the raw token that the socket and OfflineWorkspace need.
        var token = (await api.LoginAsync("ada@example.com", "secret")).AccessToken;
        var workspace = await StandIn.WorkspaceAsync(api);
        var partition = LocalCache.Partition(api.Server, (await api.MeAsync()).Id);
        var attachment = Guid.NewGuid().ToString();
        await api.UploadAsync($"workspaces/{workspace.Id}/attachments/{attachment}?name=a.png", [1, 2, 3]);
        var id = await api.CreateAsync(workspace.Id, "Plan.md", "note");
        // The body links the uploaded attachment by id, so the download must find the link and
        // fetch it.
        var body = $"# Plan\n![a](cnote://attachment/{attachment})";
        await WriteAsync(api, token, id, body);
        var cache = NewCache();
        var progress = new List<string>();
        await new OfflineWorkspace(api, token, cache, partition).DownloadAsync([workspace], progress.Add, default);
        // Cache keys are "notes:{workspace}", "state:{note}" and "attachment:{id}", all in the
        // user's partition.
        Assert.Equal(id, Assert.Single((await cache.ReadAsync<Note[]>(partition, $"notes:{workspace.Id}"))!).Id);
        // The stored state is the same number array that WriteAsync sent, so decoding it as UTF-8
        // gives the body back.
        Assert.Equal(body, Encoding.UTF8.GetString((await cache.ReadAsync<int[]>(partition, $"state:{id}"))!.Select(b => (byte)b).ToArray()));
        Assert.Equal(new byte[] { 1, 2, 3 }, (await cache.ReadAsync<CachedAttachment>(partition, "attachment:" + attachment))!.Data);
        Assert.Equal("Workspaces saved on this PC", progress.Last());
    }

    [Fact]
    public async Task SocketJoinsUpdatesOthersAndRefusesBadTokens()
    {
        using var api = await server.SignInAsync();
        var token = (await api.LoginAsync("ada@example.com", "secret")).AccessToken;
        var workspace = await StandIn.WorkspaceAsync(api);
        var id = await api.CreateAsync(workspace.Id, "Board.board.json", "board");
        var (first, _) = await server.ConnectAsync(token);
        var (second, heard) = await server.ConnectAsync(token);
        await using (first) await using (second)
        {
            var joined = await first.EmitAsync("join", Json(new { id, noteId = id }));
            // A newly created board starts with the state {"strokes":[]} as bytes.
            Assert.Equal("{\"strokes\":[]}", Encoding.UTF8.GetString(joined.GetProperty("state").EnumerateArray().Select(v => (byte)v.GetInt32()).ToArray()));
            await second.EmitAsync("join", Json(new { id, noteId = id }));
            // A successful update is acknowledged with an empty object.
            Assert.Empty((await first.EmitAsync("update", Json(new { id, state = new[] { 123, 125 } }))).EnumerateObject());
            // Polls every 50 ms, up to 100 times (about 5 seconds), until the second socket has
            // heard the broadcast.
            for (var i = 0; i < 100 && !heard.Any(e => e.Name == "update"); i++) await Task.Delay(50);
            // Single also proves the update arrived exactly once.
            var update = heard.Single(e => e.Name == "update").Payload;
            Assert.Equal(id, update.GetProperty("id").GetString());
            Assert.Equal([123, 125], update.GetProperty("state").EnumerateArray().Select(v => v.GetInt32()));
        }
        // A token that no sign-in issued must make RunAsync throw UnauthorizedAccessException.
        await using var stranger = new SocketTransport(server.Address, new string('0', 64));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => stranger.RunAsync(CancellationToken.None));
    }

    [Fact]
    public async Task GitReferencesResolveByRemoteAndByCommit()
    {
        using var api = await server.SignInAsync();
        var workspace = await StandIn.WorkspaceAsync(api);
        // The remote is given in scp-like form. A head equal to the local repository's HEAD shows
        // the server reached it through the insteadOf rewrite.
        var repository = await api.RequestAsync<JsonElement>(HttpMethod.Post, $"workspaces/{workspace.Id}/repositories", new { name = "code", remote_url = "git@localhost:22/code.git" });
        Assert.Equal(server.Head, repository.GetProperty("head").GetString());
        var directive = Assert.Single(GitDirectives.Parse($"""
            [{StandIn.Remote} link=1]
            <c-note.dev link=1 file=src/a.cs line=3/start>
            <c-note.dev link=1 file=src/a.cs line=5/stop>
            """));
        Assert.Equal(new GitSnippet("line 3\nline 4\nline 5", "csharp"), await GitResolver.ResolveAsync(api, workspace.Id, directive));
        // A pinned directive has an empty remote and names the repository id and commit directly.
        var pinned = new GitDirective("", "src/a.cs", 20, 20, repository.GetProperty("id").GetString(), server.Head);
        Assert.Equal(new GitSnippet("line 20", "csharp"), await GitResolver.ResolveAsync(api, workspace.Id, pinned));
        // The file has 20 lines, so stopping at 21 is out of range.
        await Assert.ThrowsAsync<ArgumentException>(() => GitResolver.ResolveAsync(api, workspace.Id, pinned with { Stop = 21 }));
    }

    [Fact]
    public async Task SharePushesAttachmentsToTheRepository()
    {
        using var api = await server.SignInAsync();
        var workspace = await StandIn.WorkspaceAsync(api);
        var repository = (await api.RequestAsync<JsonElement>(HttpMethod.Post, $"workspaces/{workspace.Id}/repositories", new { name = "code", remote_url = StandIn.Remote })).GetProperty("id").GetString();
        var attachmentId = Guid.NewGuid().ToString();
        await api.UploadAsync($"workspaces/{workspace.Id}/attachments/{attachmentId}?name=Plan.md", Encoding.UTF8.GetBytes("# Plan"));
        // A fresh branch name each run, with 8 hex characters from a GUID.
        var branch = "share-" + Guid.NewGuid().ToString("N")[..8];
        var commit = (await api.RequestAsync<JsonElement>(HttpMethod.Post, $"repositories/{repository}/push", new { files = new[] { new { attachmentId, fileName = "Plan.md" } }, branch, message = "Add Plan" })).GetProperty("commit").GetString();
        var refs = await api.RequestAsync<JsonElement>(HttpMethod.Get, $"repositories/{repository}/refs");
        // The pushed branch must point at the returned commit.
        Assert.Contains(refs.EnumerateArray(), r => r.GetProperty("ref").GetString() == branch && r.GetProperty("commit").GetString() == commit);
        var file = await api.RequestAsync<JsonElement>(HttpMethod.Get, $"repositories/{repository}/file?commit={commit}&path=src/a.cs");
        // The new commit keeps the repository's existing files and adds the pushed attachment as
        // Plan.md.
        Assert.StartsWith("line 1", file.GetProperty("content").GetString());
        Assert.Equal("# Plan", (await api.RequestAsync<JsonElement>(HttpMethod.Get, $"repositories/{repository}/file?commit={commit}&path=Plan.md")).GetProperty("content").GetString());
    }

    [Fact]
    public async Task ViewersChangeNothingAndOnlyOwnersManage()
    {
        using var owner = await server.SignInAsync();
        var workspace = await StandIn.WorkspaceAsync(owner);
        var id = await owner.CreateAsync(workspace.Id, "Plan.md", "note");
        await owner.RequestAsync<JsonElement>(HttpMethod.Post, $"workspaces/{workspace.Id}/members", new { email = "bob@example.com", role = "viewer" });
        using var viewer = await server.SignInAsync("bob@example.com", "pw");
        // Bob's raw token is needed for the socket check below.
        var token = (await viewer.LoginAsync("bob@example.com", "pw")).AccessToken;
        Assert.Equal("viewer", Assert.Single(await viewer.WorkspacesAsync()).Role);
        // Viewers get 403 for both creating and deleting notes.
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => viewer.CreateAsync(workspace.Id, "Mine.md", "note"))).Status);
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => viewer.RequestAsync<JsonElement>(HttpMethod.Delete, $"documents/{id}"))).Status);
        var (socket, _) = await server.ConnectAsync(token);
        await using (socket)
            Assert.True((await socket.EmitAsync("update", Json(new { id, state = new[] { 65 } }))).TryGetProperty("error", out _));
        // Bob is found as the only member with the viewer role.
        var bob = (await owner.RequestAsync<JsonElement>(HttpMethod.Get, $"workspaces/{workspace.Id}/members")).EnumerateArray().Single(m => m.GetProperty("role").GetString() == "viewer").GetProperty("id").GetString();
        await owner.RequestAsync<JsonElement>(HttpMethod.Patch, $"workspaces/{workspace.Id}/members/{bob}", new { role = "editor" });
        await viewer.CreateAsync(workspace.Id, "Mine.md", "note");
        // Promotion to editor allows notes but still not repositories, which only owners can add.
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => viewer.RequestAsync<JsonElement>(HttpMethod.Post, $"workspaces/{workspace.Id}/repositories", new { name = "code", remote_url = StandIn.Remote }))).Status);
        // The role "remove" drops the membership, after which the workspace answers 404 to Bob.
        await owner.RequestAsync<JsonElement>(HttpMethod.Patch, $"workspaces/{workspace.Id}/members/{bob}", new { role = "remove" });
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => viewer.NotesAsync(workspace.Id))).Status);
    }
}
