/*
 * Resolves a git code reference to the text of a line range and caches JSON values on disk.
 * GitResolver matches a remote against the workspace's registered repositories, fetches the file
 * at a fixed commit and slices the range. LocalCache stores each value in a file named by a hash.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace CNote.Core;
public static class GitResolver
{
	public static string NormalizeRemote(string remote)
	{ if(remote.StartsWith("ssh://",StringComparison.Ordinal)) return new Uri(remote).AbsoluteUri.TrimEnd('/');
		var match=Regex.Match(remote,@"^(?<user>[\w-]+)@(?<host>[\w.-]+):(?<port>\d+)/(?<path>.+)$"); if(!match.Success)throw new ArgumentException("Use ssh://user@host:port/repo.git or user@host:port/repo.git");
		return new Uri($"ssh://{match.Groups["user"]}@{match.Groups["host"]}:{match.Groups["port"]}/{match.Groups["path"]}").AbsoluteUri.TrimEnd('/'); }
	public static async Task<GitSnippet> ResolveAsync(ApiClient api,string workspace,GitDirective reference,CancellationToken ct=default)
	{ if(reference.Start<1||reference.Stop<reference.Start||reference.File.Split('/').Any(part=>part is ".."or"."or""))throw new ArgumentException("Invalid code range");
		string repositoryId=reference.RepositoryId??""; string commit=reference.Commit??"";
		// Without a repository id, the reference is pinned to the matching repository's current
		// head. A registered remote in an unsupported form makes NormalizeRemote throw here.
		if(reference.RepositoryId is null) { var repositories=await api.RequestAsync<JsonElement>(HttpMethod.Get,$"workspaces/{Uri.EscapeDataString(workspace)}/repositories",null,ct); string remote=NormalizeRemote(reference.Repository);
			var match=repositories.EnumerateArray().FirstOrDefault(repository=>NormalizeRemote(repository.GetProperty("remote").GetString()!)==remote); if(match.ValueKind==JsonValueKind.Undefined)throw new InvalidOperationException("Register this repository in the server workspace first. The server owns SSH access.");
			repositoryId=match.GetProperty("id").GetString()!; commit=match.GetProperty("head").GetString()!; }
		else if(!Guid.TryParse(repositoryId,out _)||commit is null||!Regex.IsMatch(commit,"^[0-9a-f]{40}$"))throw new ArgumentException("Invalid immutable code reference");
		var file=await api.RequestAsync<JsonElement>(HttpMethod.Get,$"repositories/{Uri.EscapeDataString(repositoryId)}/file?commit={Uri.EscapeDataString(commit)}&path={Uri.EscapeDataString(reference.File)}",null,ct);
		// CRLF is folded to LF before splitting, so Stop may equal the line count but not exceed
		// it.
		var lines=file.GetProperty("content").GetString()!.Replace("\r\n","\n").Split('\n'); if(reference.Stop>lines.Length)throw new ArgumentException("Requested lines exceed the file length");
		var language=Path.GetExtension(reference.File).ToLowerInvariant() switch{ ".cs"=>"csharp",".js"=>"javascript",".ts"=>"typescript",".py"=>"python",".json"=>"json",".sh"=>"bash",".html"=>"xml",".css"=>"css",_=>"plaintext"};
		// Start and Stop are 1-based and inclusive: Start 3 and Stop 5 skip two lines and take
		// three.
		return new(string.Join('\n',lines.Skip(reference.Start-1).Take(reference.Stop-reference.Start+1)),language); }
}
public sealed class LocalCache
{
	private string root; private readonly SemaphoreSlim gate=new(1,1); public LocalCache(string root)=>this.root=root;
	/// <summary>
	/// Hashes the parsed server address, a newline and the user id, so each server and user pair
	/// gets its own keys.
	/// </summary>
	public static string Partition(Uri server,string userId)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ServerAddress.Parse(server.AbsoluteUri).AbsoluteUri+"\n"+userId)));
	/// <summary>
	/// File names are hashes of partition and key, so the key text never appears in the file
	/// system.
	/// </summary>
	private string FileFor(string partition,string key)=>Path.Combine(root,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(partition+"/"+key)))+".json");
	/// <summary>
	/// The gate serializes writes. Each write goes to a uniquely named temp file that is then moved
	/// over the target, so a reader sees either the whole old file or the whole new one. A failed
	/// write leaves no temp file behind.
	/// </summary>
	public async Task SaveAsync<T>(string partition,string key,T value,CancellationToken ct=default){ await gate.WaitAsync(ct); try { Directory.CreateDirectory(root); var file=FileFor(partition,key); var temp=file+"."+Guid.NewGuid()+".tmp"; try { await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(value),ct); File.Move(temp,file,true); } finally { if(File.Exists(temp))File.Delete(temp); } } finally { gate.Release(); } }
	/// <summary>
	/// A missing file or malformed JSON gives default instead of an exception.
	/// </summary>
	public async Task<T?> ReadAsync<T>(string partition,string key,CancellationToken ct=default){ var file=FileFor(partition,key); if(!File.Exists(file))return default; try { return JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(file,ct)); } catch(JsonException){ return default; } }
}
public sealed record User(string Id,string Email,string Name);
public sealed record Session([property:System.Text.Json.Serialization.JsonPropertyName("access_token")]string AccessToken,[property:System.Text.Json.Serialization.JsonPropertyName("expires_in")]int ExpiresIn,User User);
public sealed record Workspace(string Id,string Name,string Role);
/// <summary>
/// Title drops ".board.json" or ".md" from the file name, so "a/plan.board.json" gives "plan".
/// </summary>
public sealed record Note(string Id,string Path,string Kind,string Body,string Updated)
{ public string Title => System.IO.Path.GetFileName(Path) switch { var name when name.EndsWith(".board.json") => name[..^11], var name when name.EndsWith(".md") => name[..^3], var name => name }; }
