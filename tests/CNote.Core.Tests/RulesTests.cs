/*
 * Checks the core's pure rules with no server involved. These are Git link directives, remote and
 * server address checks, the protocol version check, note link lookup, the local cache and
 * attachment validation. Each test calls a static helper or a freshly made object and asserts on
 * its results or the exception it throws.
 */
using System.Text;
using CNote.Core;

namespace CNote.Core.Tests;

// The core's rules that need no server.
public class RulesTests
{
    [Fact]
    public void GitDirectivesParseRangesAndSkipsBadMarkers()
    {
        // Only the src/a.cs pair under the declared remote survives. The other markers yield
        // nothing: a parent-relative path, an absolute path, b.cs with a zero line and a stop (4)
        // before the latest start (5), and c.cs with a stop and no start.
        const string markdown = """
            [ssh://git@localhost:22/code.git link=1]
            <c-note.dev link=1 file=src/a.cs line=10/start>
            <c-note.dev link=1 file=src/a.cs line=12/stop>
            <c-note.dev link=1 file=../etc/passwd line=1/start>
            <c-note.dev link=1 file=../etc/passwd line=2/stop>
            <c-note.dev link=1 file=/abs.cs line=1/start>
            <c-note.dev link=1 file=/abs.cs line=2/stop>
            <c-note.dev link=1 file=b.cs line=0/start>
            <c-note.dev link=1 file=b.cs line=5/start>
            <c-note.dev link=1 file=b.cs line=4/stop>
            <c-note.dev link=1 file=c.cs line=3/stop>
            """;
        var directive = Assert.Single(GitDirectives.Parse(markdown));
        Assert.Equal(new GitDirective("ssh://git@localhost:22/code.git", "src/a.cs", 10, 12), directive);
        // Well-formed markers with no remote line before them give no directive.
        Assert.Empty(GitDirectives.Parse("<c-note.dev link=1 file=a.cs line=1/start><c-note.dev link=1 file=a.cs line=2/stop>"));
    }

    [Fact]
    public void NormalizeRemoteAcceptsBothFormsAlikeAndRefusesOthers()
    {
        Assert.Equal(GitResolver.NormalizeRemote("ssh://git@localhost:22/code.git"), GitResolver.NormalizeRemote("git@localhost:22/code.git"));
        // A colon followed directly by the path, with no port, is refused.
        Assert.Throws<ArgumentException>(() => GitResolver.NormalizeRemote("git@localhost:code.git"));
    }

    [Fact]
    public void ServerAddressAllowsHttpsAndLoopbackHttpOnly()
    {
        // A bare host is trimmed and gets https and a trailing slash.
        Assert.Equal(new Uri("https://notes.example/"), ServerAddress.Parse(" notes.example "));
        Assert.Equal(new Uri("http://127.0.0.1:5080/"), ServerAddress.Parse("http://127.0.0.1:5080"));
        // Plain http is accepted only for a loopback address, and any path beyond the root is
        // refused.
        Assert.Throws<ArgumentException>(() => ServerAddress.Parse("http://notes.example"));
        Assert.Throws<ArgumentException>(() => ServerAddress.Parse("https://notes.example/api"));
    }

    [Fact]
    public void ProtocolValidateChecksTheMajorVersionOnly()
    {
        // 1.4.2 passes and 2.0.0 throws, so only the leading number decides.
        Protocol.Validate(new ProtocolInfo("1.4.2", "/api/v1", "/api/v1/realtime/socket.io/"));
        Assert.Throws<NotSupportedException>(() => Protocol.Validate(new ProtocolInfo("2.0.0", "/api/v1", "/api/v1/realtime/socket.io/")));
    }

    [Fact]
    public void NoteLinksResolveByPathThenUniqueTitle()
    {
        // Only the id and path vary; the other fields are fixed placeholders.
        Note N(string id, string path) => new(id, path, "note", "", "");
        Note[] notes = [N("1", "Ideas/Plan.md"), N("2", "Work/Plan.md"), N("3", "Work/Ideas.md")];
        // "work/plan" matches "Work/Plan.md" by path, ignoring case and the missing extension.
        Assert.Equal("2", NoteLinks.Resolve(notes, "work/plan")?.Id);
        // No path is "Ideas.MD", so the unique title "Ideas" of note 3 decides. The Ideas/ folder
        // of note 1 doesn't count.
        Assert.Equal("3", NoteLinks.Resolve(notes, "Ideas.MD")?.Id);
        // Two notes have the title "Plan", so the link is ambiguous and resolves to nothing.
        Assert.Null(NoteLinks.Resolve(notes, "Plan"));
        // A link with a folder that matches no path gives null even though the title "Ideas" is
        // unique.
        Assert.Null(NoteLinks.Resolve(notes, "Other/Ideas"));
    }

    [Fact]
    public async Task LocalCacheRoundTripsAndReadsMissingOrBrokenAsDefault()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var cache = new LocalCache(root);
        await cache.SaveAsync("p", "notes", new[] { 1, 2, 3 });
        Assert.Equal(new[] { 1, 2, 3 }, await cache.ReadAsync<int[]>("p", "notes"));
        // The same key in another partition reads as missing.
        Assert.Null(await cache.ReadAsync<int[]>("q", "notes"));
        // The one file the save wrote is overwritten with bad JSON. Reading it then returns
        // default rather than throwing.
        File.WriteAllText(Directory.GetFiles(root).Single(), "{broken");
        Assert.Null(await cache.ReadAsync<int[]>("p", "notes"));
        var server = new Uri("https://notes.example/");
        // Partitions must differ by user and by server so accounts never share cached data.
        Assert.NotEqual(LocalCache.Partition(server, "u1"), LocalCache.Partition(server, "u2"));
        Assert.NotEqual(LocalCache.Partition(server, "u1"), LocalCache.Partition(new Uri("https://other.example/"), "u1"));
    }

    [Fact]
    public async Task AttachmentStoreRefusesBadAttachmentsAndServesOnlyImages()
    {
        using var api = new ApiClient(new Uri("http://127.0.0.1:1/"));
        var store = new AttachmentStore(api, new LocalCache(Directory.CreateTempSubdirectory().FullName), "p");
        // Empty data, oversized data, a control character in the name and a name ending in a
        // folder separator are each refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => store.QueueAsync("w", "a.txt", "text/plain", []));
        await Assert.ThrowsAsync<ArgumentException>(() => store.QueueAsync("w", "a.txt", "text/plain", new byte[20971521]));
        await Assert.ThrowsAsync<ArgumentException>(() => store.QueueAsync("w", "a\u0001.txt", "text/plain", [1]));
        await Assert.ThrowsAsync<ArgumentException>(() => store.QueueAsync("w", "folder/", "text/plain", [1]));
        var png = new CachedAttachment("id", "w", "a.png", "image/png", [1, 2], false);
        // The image bytes are embedded base64-encoded in a data URI with the stored MIME type.
        Assert.Equal("data:image/png;base64,AQI=", AttachmentStore.ImageUri(png));
        // SVG is refused with InvalidDataException even though its MIME type is an image type.
        Assert.Throws<InvalidDataException>(() => AttachmentStore.ImageUri(png with { Mime = "image/svg+xml" }));
    }
}
