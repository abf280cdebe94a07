/*
 * Wraps an HTTP JSON API in a client and keeps attachments in a local cache with an upload queue.
 * ApiClient sends each request under the Protocol.Api path prefix with an optional bearer token,
 * and turns failing statuses into ApiException. AttachmentStore saves new attachments in a cache
 * partition as pending and appends their ids to an "uploads" list. FlushAsync later sends them
 * through the client and marks them done. Stores that share a partition name share one semaphore,
 * so their queue read-modify-write steps don't interleave within the process.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CNote.Core
{
	/// <summary>
	/// Carries the HTTP status, so callers can tell cases such as 401 and 404 apart.
	/// </summary>
	public sealed class ApiException : Exception
	{
		public ApiException(int status, string message) : base(message) => Status = status;
		public int Status { get; }
	}

	public sealed class ApiClient : ICNoteApi, IDisposable
	{
		private readonly HttpClient http;
		public Uri Server { get; }
		/// <summary>
		/// Only settable from outside: LoginAsync stores it, LogoutAsync clears it, and each
		/// request sends it as a Bearer header.
		/// </summary>
		public string? Token { private get; set; }

		public ApiClient(Uri server, HttpMessageHandler? handler = null)
		{
			Server = ServerAddress.Parse(server.AbsoluteUri);
			// The default handler follows no redirects, so a 3xx reply fails the 200–299 success
			// check instead of being followed. A caller-supplied handler replaces these settings,
			// but the 20-second timeout still applies to every request.
			http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = Server, Timeout = TimeSpan.FromSeconds(20) };
		}

		public async Task<T> RequestAsync<T>(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
		{
			using var request = new HttpRequestMessage(method, Protocol.Api + path);
			if (Token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
			if (body is not null) request.Content = JsonContent.Create(body);
			using var response = await http.SendAsync(request, ct);
			if (!response.IsSuccessStatusCode)
			{
				// This is the fallback message. A 403 with {"error":"Forbidden"} gives
				// ApiException(403, "Forbidden"), while a 500 with an HTML body gives "Server
				// returned 500". The catches cover an unparsable body, a missing property and a
				// root or value of the wrong JSON kind.
				string message = $"Server returned {(int)response.StatusCode}";
				try
				{
					using var failure = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
					message = failure.RootElement.GetProperty("error").GetString() ?? message;
				}
				catch (JsonException) { }
				catch (KeyNotFoundException) { }
				catch (InvalidOperationException) { }
				throw new ApiException((int)response.StatusCode, message);
			}
			// For reference types, a JSON null body deserializes to null and is reported as
			// InvalidDataException.
			return await response.Content.ReadFromJsonAsync<T>(ct) ?? throw new InvalidDataException("Empty server response");
		}
		public async Task<ProtocolInfo> DiscoverAsync(CancellationToken ct = default)
		{
			// The info is returned only if Protocol.Validate completes without throwing.
			var info = await RequestAsync<ProtocolInfo>(HttpMethod.Get, "protocol", null, ct);
			Protocol.Validate(info);
			return info;
		}
		public async Task<Session> LoginAsync(string email, string password, CancellationToken ct = default)
		{
			// Later calls carry the new access token.
			var session = await RequestAsync<Session>(HttpMethod.Post, "auth/token", new { email, password }, ct);
			Token = session.AccessToken;
			return session;
		}
		public Task<User> MeAsync(CancellationToken ct = default) => RequestAsync<User>(HttpMethod.Get, "me", null, ct);
		public Task<Workspace[]> WorkspacesAsync(CancellationToken ct = default) => RequestAsync<Workspace[]>(HttpMethod.Get, "workspaces", null, ct);
		/// <summary>
		/// Escaping keeps the workspace id in one path segment, so "a/b" becomes "a%2Fb".
		/// </summary>
		public Task<Note[]> NotesAsync(string workspace, CancellationToken ct = default) => RequestAsync<Note[]>(HttpMethod.Get, "workspaces/" + Uri.EscapeDataString(workspace) + "/documents", null, ct);
		public async Task<string> CreateAsync(string workspace, string path, string kind, CancellationToken ct = default)
		{
			var document = await RequestAsync<JsonElement>(HttpMethod.Post, "workspaces/" + Uri.EscapeDataString(workspace) + "/documents", new { path, kind }, ct);
			return document.GetProperty("id").GetString()!;
		}
		/// <summary>
		/// Token is cleared only after the server call succeeds; if it throws, the token stays set.
		/// </summary>
		public async Task LogoutAsync(CancellationToken ct = default) { await RequestAsync<JsonElement>(HttpMethod.Post, "logout", null, ct); Token = null; }

		public async Task<byte[]> DownloadAsync(string path, CancellationToken ct = default)
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, Protocol.Api + path);
			// The body is read as raw bytes, and failures get a fixed message instead of the
			// server's error text.
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
			using var response = await http.SendAsync(request, ct);
			if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, "Download failed");
			return await response.Content.ReadAsByteArrayAsync(ct);
		}

		public async Task UploadAsync(string path, byte[] bytes, CancellationToken ct = default)
		{
			using var request = new HttpRequestMessage(HttpMethod.Put, Protocol.Api + path);
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
			request.Content = new ByteArrayContent(bytes);
			request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
			using var response = await http.SendAsync(request, ct);
			if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, "Attachment upload failed");
		}
		public void Dispose() => http.Dispose();
	}

	public sealed record CachedAttachment(string Id, string Workspace, string Name, string Mime, byte[] Data, bool Pending);
	public sealed class AttachmentStore
	{
		private ApiClient api;
		private LocalCache cache;
		private string partition;
		private readonly SemaphoreSlim gate;

		/// <summary>
		/// The gate comes from a static dictionary keyed by partition, so every store with the same
		/// partition in this process uses one single-slot semaphore.
		/// </summary>
		public AttachmentStore(ApiClient api, LocalCache cache, string partition) { this.api = api; this.cache = cache; this.partition = partition; gate = gates.GetOrAdd(this.partition, _ => new SemaphoreSlim(1, 1)); }

		public async Task<CachedAttachment> QueueAsync(string workspace, string name, string mime, byte[] data)
		{
			// 20971520 is 20 × 1024 × 1024, so sizes from 1 byte to 20 MiB inclusive pass.
			if (data.Length is > 20971520 or 0) throw new ArgumentException("Attachments must be between 1 byte and 20 MiB.");
			// Directory parts are dropped, so "docs/a.png" becomes "a.png". A backslash can
			// survive where it isn't a separator, so it is rejected below.
			name = Path.GetFileName(name);
			if (name.Length is > 240 or 0 || name.Any(char.IsControl) || name.Contains('\\')) throw new ArgumentException("Invalid attachment name");
			var item = new CachedAttachment(Guid.NewGuid().ToString(), workspace, name, mime, data, Pending: true);
			await gate.WaitAsync();
			try
			{
				// The item is saved before its id joins the queue, so the whole sequence runs
				// under the gate.
				await cache.SaveAsync(partition, "attachment:" + item.Id, item);
				var queue = await cache.ReadAsync<string[]>(partition, "uploads") ?? Array.Empty<string>();
				await cache.SaveAsync(partition, "uploads", queue.Append(item.Id).ToArray());
			}
			finally { gate.Release(); }
			return item;
		}

		public async Task FlushAsync()
		{
			await gate.WaitAsync();
			try
			{
				// The loop walks a snapshot array, which lets ids be removed from the list during
				// iteration.
				var queue = (await cache.ReadAsync<string[]>(partition, "uploads") ?? Array.Empty<string>()).ToList();
				foreach (string id in queue.ToArray())
				{
					var item = await cache.ReadAsync<CachedAttachment>(partition, "attachment:" + id);
					if (item is null) continue;
					// The name travels as an escaped query value; the id is already a GUID.
					await api.UploadAsync($"workspaces/{Uri.EscapeDataString(item.Workspace)}/attachments/{id}?name={Uri.EscapeDataString(item.Name)}", item.Data);
					// After each successful upload, the item is marked sent and the shortened
					// queue is saved at once. If a later upload throws, earlier ones aren't
					// resent, and the failing id and those after it stay queued.
					await cache.SaveAsync(partition, "attachment:" + id, item with { Pending = false });
					queue.Remove(id); await cache.SaveAsync(partition, "uploads", queue);
				}
			}
			finally { gate.Release(); }
		}

		public async Task<CachedAttachment> ReadAsync(string workspace, string id)
		{
			// Only the hyphenated 36-character GUID form is accepted, which keeps the id a single
			// path segment and cache key.
			if (!Guid.TryParseExact(id, "D", out _)) throw new ArgumentException("Invalid attachment ID");
			var cached = await cache.ReadAsync<CachedAttachment>(partition, "attachment:" + id);
			// A cached copy is used only if it belongs to the requested workspace. Otherwise
			// metadata and bytes are fetched and overwrite that cache key.
			if (cached is not null && cached.Workspace == workspace) return cached;
			string path = "workspaces/" + Uri.EscapeDataString(workspace) + "/attachments/" + id;
			var metadata = await api.RequestAsync<JsonElement>(HttpMethod.Get, path + "/metadata");
			var result = new CachedAttachment(id, workspace, metadata.GetProperty("name").GetString()!, metadata.GetProperty("mime").GetString()!, await api.DownloadAsync(path), false);
			await cache.SaveAsync(partition, "attachment:" + id, result);
			return result;
		}

		public static string ImageUri(CachedAttachment item)
		{
			// Only these four image types pass; any other MIME type throws.
			if (item.Mime is not ("image/png" or "image/jpeg" or "image/gif" or "image/webp")) throw new InvalidDataException("This attachment is not a passive image.");
			// The result has the form "data:image/png;base64,…".
			return "data:" + item.Mime + ";base64," + Convert.ToBase64String(item.Data);
		}

		private static readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new();
	}
}
