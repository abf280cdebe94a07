/*
 * Hosts a locked-down WebView2 editor page for one note and relays JSON web messages between that
 * page and the native side: the local cache, the attachment store and a reconnecting socket
 * transport. InitializeAsync must run first. It loads the server capabilities, falling back to the
 * cached copy, then restricts the view to the editor's virtual host and navigates to it. After
 * that the page drives the flow: "start" launches the reconnect loop unless the session is local,
 * "ready" is answered with an "open" message, and "emit" forwards edits through whichever socket
 * is live. Every outgoing message goes through Post. DisposeAsync asks the page for a checkpoint
 * before tearing everything down.
 */
using System.Text.Json;
using CNote.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace CNote.Windows;

/// <summary>
/// When local is true, no ApiClient, attachment store or socket is ever created, and the note body
/// itself is sent to the editor in the "open" message.
/// </summary>
public sealed class EditorHost(
    Note note,
    Workspace workspace,
    Uri server,
    string token,
    string partition,
    bool local = false)
    : IAsyncDisposable
{
    public WebView2 View { get; } = new();
    private readonly bool local = local;
    private readonly Note note = note;
    private readonly Workspace workspace = workspace;
    private readonly Uri server = server;
    private readonly string token = token;
    private readonly string partition = partition;
    public string WorkspaceId => workspace.Id;
    /// <summary>
    /// Set only while a socket created by RunAsync is running and reset to null between attempts,
    /// so "emit" fails at once with an offline error instead of waiting.
    /// </summary>
    private SocketTransport? transport;
    private readonly CancellationTokenSource lifetime = new();
    private readonly LocalCache cache = new(Path.Combine(AccountStore.Root, "cache"));
    private ApiClient? api;
    private AttachmentStore? attachments;
    /// <summary>
    /// Stays empty until InitializeAsync fills it; "upload" checks it for "attachments-v1".
    /// </summary>
    private string[] capabilities = [];
    /// <summary>
    /// started keeps a repeated "start" message from launching a second reconnect loop; disposed
    /// makes a second DisposeAsync return immediately.
    /// </summary>
    private bool started, disposed;
    /// <summary>
    /// Created only by DisposeAsync and completed by the page's checkpointReady or checkpointFailed
    /// messages; while it is null, those messages do nothing.
    /// </summary>
    private TaskCompletionSource? checkpoint;
    public event Action<JsonElement>? Message;
    public event Action? Catalog;

    public async Task InitializeAsync()
    {
        if (!local)
        {
            api = new ApiClient(server, null) { Token = token };
            attachments = new AttachmentStore(api, cache, partition);
            try
            {
                var info = await api.DiscoverAsync(default);
                capabilities = info.Capabilities ?? [];
                await cache.SaveAsync(partition, "capabilities", capabilities, default);
            }
            catch
            {
                // Offline startup uses the last editor contract verified against a live server.
                capabilities = await cache.ReadAsync<string[]>(partition, "capabilities", default) ?? [];
            }
        }
        // The WebView2 user data folder sits under the account root, so the page's browser storage
        // is kept with the rest of the account data.
        var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, Path.Combine(AccountStore.Root, "WebView2"), null);
        await View.EnsureCoreWebView2Async(environment);
        CoreWebView2 core = View.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        // Editor assets are served from the Editor folder beside the executable under this virtual
        // host, with cross-origin access denied.
        core.SetVirtualHostNameToFolderMapping("editor.cnote.local", Path.Combine(AppContext.BaseDirectory, "Editor"), CoreWebView2HostResourceAccessKind.DenyCors);
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.NavigationStarting += (_, e) =>
        {
            // Any navigation away from the virtual host is cancelled, so the view can only ever
            // show the bundled editor.
            if (!e.Uri.StartsWith("https://editor.cnote.local/", StringComparison.Ordinal))
            {
                e.Cancel = true;
            }
        };
        // The "*" filter over all contexts routes every request through the handler below, which
        // answers anything that is not the virtual host, data: or blob: with a 403.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            if (!e.Request.Uri.StartsWith("https://editor.cnote.local/", StringComparison.Ordinal) &&
                !e.Request.Uri.StartsWith("data:", StringComparison.Ordinal) &&
                !e.Request.Uri.StartsWith("blob:", StringComparison.Ordinal))
            {
                e.Response = environment.CreateWebResourceResponse(null, 403, "External resources disabled", "");
            }
        };
        core.WebMessageReceived += Receive;
        // Keeps the page in step with live theme changes; the same message is also sent right
        // after "open".
        View.ActualThemeChanged += (_, _) => Post(new { type = "theme", theme = View.ActualTheme == ElementTheme.Dark ? "dark" : "light" });
        View.Source = new Uri("https://editor.cnote.local/index.html");
    }

    /// <summary>
    /// TryEnqueue lets socket callbacks on other threads call Post. The lifetime check runs inside
    /// the queued callback because disposal may happen between enqueueing and running. The Web
    /// defaults give camelCase JSON names.
    /// </summary>
    public void Post(object message) => View.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
    {
        if (!lifetime.IsCancellationRequested)
        {
            View.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        }
    });

    /// <summary>
    /// Async void event handler, so every failure is caught below and turned into a message rather
    /// than escaping. Messages from any origin other than the editor host are dropped.
    /// </summary>
    private async void Receive(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!args.Source.StartsWith("https://editor.cnote.local/", StringComparison.Ordinal))
        {
            return;
        }
        string? request = null;
        try
        {
            // The size limit is checked on the raw JSON string before any parsing is done.
            if (args.WebMessageAsJson.Length > 70_000_000)
            {
                throw new InvalidDataException("Editor message too large");
            }
            using JsonDocument document = JsonDocument.Parse(args.WebMessageAsJson);
            JsonElement value = document.RootElement;
            // Read before the switch, so a failure in any case can be answered as an error to that
            // request id; a message without one reports the error as "disconnected" instead.
            request = value.TryGetProperty("requestId", out var id) ? id.GetString() : null;
            switch (value.GetProperty("type").GetString())
            {
                case "start":
                    if (!started)
                    {
                        started = true;
                        if (!local)
                        {
                            _ = RunAsync();
                        }
                    }
                    break;
                case "ready":
                    // The snapshot the editor saved under "local:" is offered first, so edits made
                    // offline survive the next open; without one, the cached "state:".
                    int[]? state = await cache.ReadAsync<int[]>(partition, "local:" + note.Id, default) ?? await cache.ReadAsync<int[]>(partition, "state:" + note.Id, default);
                    // text is null unless the session is local.
                    Post(new
                    {
                        type = "open",
                        capabilities,
                        state,
                        id = note.Id,
                        path = note.Path,
                        kind = note.Kind,
                        role = workspace.Role,
                        partition,
                        offline = local,
                        text = local ? note.Body : null
                    });
                    Post(new { type = "theme", theme = View.ActualTheme == ElementTheme.Dark ? "dark" : "light" });
                    break;
                case "snapshot":
                    // The page's state is stored as an int array under "local:", the key that
                    // "ready" tries first.
                    await cache.SaveAsync(partition, "local:" + note.Id, value.GetProperty("state").EnumerateArray().Select(v => v.GetInt32()).ToArray(), default);
                    break;
                case "upload":
                    // Uploads need the online attachment store, a role other than "viewer" and the
                    // server's "attachments-v1" capability.
                    if (attachments is null || workspace.Role == "viewer" ||
                        !capabilities.Contains("attachments-v1"))
                    {
                        throw new InvalidOperationException("Attachment uploads are not available");
                    }
                    // Malformed base64 throws here and is returned to the page as an error on this
                    // request.
                    byte[] bytes = Convert.FromBase64String(value.GetProperty("data").GetString()!);
                    var attachment = await attachments.QueueAsync(workspace.Id, value.GetProperty("name").GetString(), value.GetProperty("mime").GetString(), bytes);
                    // The id is returned as soon as the attachment is queued, before any network
                    // transfer. The flush runs in the background and swallows failures, and it is
                    // tried again on every "connected" event.
                    Post(new { type = "response", requestId = request, value = new { id = attachment.Id } });
                    _ = FlushAttachmentsAsync();
                    break;
                case "image":
                    if (attachments is null)
                    {
                        throw new IOException("No attachment cache");
                    }
                    var cached = await attachments.ReadAsync(workspace.Id, value.GetProperty("id").GetString()!);
                    Post(new { type = "response", requestId = request, value = AttachmentStore.ImageUri(cached) });
                    break;
                case "checkpointReady":
                    // TrySet* makes duplicate or late checkpoint replies harmless.
                    checkpoint?.TrySetResult();
                    break;
                case "checkpointFailed":
                    checkpoint?.TrySetException(new IOException(value.GetProperty("error").GetString()));
                    break;
                case "emit":
                    if (transport is null)
                    {
                        throw new IOException("Offline · reconnecting");
                    }
                    string name = value.GetProperty("name").GetString()!;
                    // Only these three event names are forwarded to the server.
                    if (name is not ("join" or "update" or "cursor"))
                    {
                        throw new InvalidDataException("Unknown editor event");
                    }
                    JsonElement payload = value.GetProperty("payload");
                    // The payload must carry this host's note id.
                    if (payload.GetProperty("id").GetString() != note.Id)
                    {
                        throw new InvalidDataException("Document mismatch");
                    }
                    var data = await transport.EmitAsync(name, payload, lifetime.Token);
                    Post(new { type = "response", requestId = request, value = data });
                    break;
                default:
                    // Cloned because the JsonDocument is disposed when the using scope ends, which
                    // would invalidate the original element.
                    Message?.Invoke(value.Clone());
                    break;
            }
        }
        catch (Exception error)
        {
            if (request is not null)
            {
                Post(new { type = "response", requestId = request, error = error.Message });
            }
            else
            {
                Post(new { type = "disconnected", message = error.Message });
            }
        }
    }

    private async Task RunAsync()
    {
        // Shared with the event closure, which resets it to zero on "connected", so backoff
        // restarts after any successful connection.
        int attempt = 0;
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                // await using disposes each socket at the end of its iteration; transport refers
                // to it only for that time.
                await using var socket = new SocketTransport(server, token);
                transport = socket;
                socket.Event += (name, payload) =>
                {
                    if (name == "connected")
                    {
                        attempt = 0; _ = FlushAttachmentsAsync();
                        Post(new { type = "connected" });
                        // The catalog watch is re-sent on every connect.
                        _ = WatchAsync(socket);
                    }
                    else if (name == "catalog")
                    {
                        Catalog?.Invoke();
                    }
                    else
                    {
                        Post(new { type = "event", name, payload });
                    }
                };
                // Whether this returns or throws, control falls through to the "disconnected"
                // message and the backoff delay, unless the exit was caused by cancellation or an
                // authorization error.
                await socket.RunAsync(lifetime.Token);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                return;
            }
            catch (UnauthorizedAccessException error)
            {
                // An authorization failure ends the loop for good, since retrying with the same
                // token would fail again.
                Post(new { type = "disconnected", message = error.Message });
                return;
            }
            catch (Exception)
            {
            }
            finally
            {
                transport = null;
            }
            Post(new { type = "disconnected", message = "Offline · changes stay on this device" });
            try
            {
                // The delay is min(30, 2^min(attempt, 5)) seconds plus up to one second of jitter.
                // attempt goes up after it is read, so successive waits are about 1, 2, 4, 8, 16,
                // then 30 seconds, because 32 is capped to 30.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(attempt++, 5))) + Random.Shared.NextDouble()), lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Every error is swallowed because callers start this without awaiting it; queued attachments
    /// stay in the store for the next flush.
    /// </summary>
    private async Task FlushAttachmentsAsync()
    {
        try
        {
            if (attachments is not null)
            {
                await attachments.FlushAsync();
            }
        }
        catch
        {
        }
    }

    private async Task WatchAsync(SocketTransport socket)
    {
        try
        {
            await socket.EmitAsync("watch", JsonSerializer.SerializeToElement(
                new { workspaceId = workspace.Id }), lifetime.Token);
        }
        catch (Exception)
        {
            // Each reconnect recreates the watched catalog subscription.
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }
        if (started)
        {
            // RunContinuationsAsynchronously keeps Receive, which completes this task, from
            // running the rest of DisposeAsync inline inside the message handler.
            checkpoint = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(new { type = "checkpoint" });
            // Waits only if the page sent "start". A five-second timeout or a checkpointFailed
            // reply raises an exception out of DisposeAsync at this await.
            await checkpoint.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        disposed = true;
        // Cancelling lifetime stops the reconnect loop and pending emits, and makes Post drop any
        // message that is queued later.
        lifetime.Cancel();
        if (transport is not null)
        {
            await transport.DisposeAsync();
        }
        api?.Dispose();
        View.Close();
    }
}
