// Stand-in for the CNote server (see Program.cs): the realtime socket, in the Engine.IO and
// Socket.IO frames that SocketTransport speaks (see DESIGN.md).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CNote.Server;

public sealed class Realtime(Store store)
{
    sealed class Connection(WebSocket socket)
    {
        public WebSocket Socket => socket;
        public readonly SemaphoreSlim Writer = new(1, 1);
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string? Token; public Account? Account;
        public readonly HashSet<string> Documents = [], Workspaces = [];
    }
    readonly List<Connection> connections = [];

    static async Task SendAsync(Connection connection, string text)
    {
        await connection.Writer.WaitAsync();
        try { if (connection.Socket.State == WebSocketState.Open) await connection.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { }
        finally { connection.Writer.Release(); }
    }
    Task BroadcastAsync(Func<Connection, bool> to, string name, object payload)
    {
        Connection[] targets; lock (connections) targets = connections.Where(to).ToArray();
        var frame = "42" + JsonSerializer.Serialize(new object[] { name, payload });
        return Task.WhenAll(targets.Select(c => SendAsync(c, frame)));
    }

    /// <summary>Tells the sockets watching a workspace that its documents changed.</summary>
    public Task CatalogAsync(string workspaceId) => BroadcastAsync(c => c.Workspaces.Contains(workspaceId), "catalog", new { workspaceId });

    public async Task RunAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest || context.Request.Query["transport"] != "websocket") { context.Response.StatusCode = 400; return; }
        var connection = new Connection(await context.WebSockets.AcceptWebSocketAsync());
        lock (connections) connections.Add(connection);
        using var stop = new CancellationTokenSource();
        var pinging = PingAsync(connection, stop.Token);
        try
        {
            await SendAsync(connection, "0" + JsonSerializer.Serialize(new { sid = connection.Id, upgrades = Array.Empty<string>(), pingInterval = 25000, pingTimeout = 20000 }));
            var buffer = new byte[16384];
            while (connection.Socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await connection.Socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close) { await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default); return; }
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                await HandleAsync(connection, Encoding.UTF8.GetString(message.ToArray()));
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
        finally
        {
            stop.Cancel(); await pinging;
            lock (connections) connections.Remove(connection);
        }
    }

    static async Task PingAsync(Connection connection, CancellationToken ct)
    {
        try { while (true) { await Task.Delay(25000, ct); await SendAsync(connection, "2"); } }
        catch (OperationCanceledException) { }
    }

    async Task HandleAsync(Connection connection, string text)
    {
        if (text.StartsWith("40"))
        {
            string? token = null;
            try { token = JsonNode.Parse(text[2..])?["token"]?.GetValue<string>(); } catch (Exception exception) when (exception is JsonException or InvalidOperationException) { }
            connection.Account = store.ByToken(token);
            connection.Token = token;
            if (connection.Account is null)
            {
                await SendAsync(connection, "44" + JsonSerializer.Serialize(new { message = "Invalid token" }));
                await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "Invalid token", default);
            }
            else await SendAsync(connection, "40" + JsonSerializer.Serialize(new { sid = connection.Id }));
            return;
        }
        if (!text.StartsWith("42")) return; // "3" answers a ping
        var start = text.IndexOf('[');
        if (start < 2) return;
        int? ack = int.TryParse(text[2..start], out var id) ? id : null;
        object reply;
        try
        {
            // A token signed out since the handshake ends the session.
            if (connection.Account is null || store.ByToken(connection.Token) is null) { await SendAsync(connection, "41"); await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default); return; }
            using var frame = JsonDocument.Parse(text[start..]);
            var name = frame.RootElement[0].GetString();
            var payload = frame.RootElement.GetArrayLength() > 1 ? frame.RootElement[1] : default;
            reply = name switch
            {
                "join" => Join(connection, payload),
                "update" => await UpdateAsync(connection, payload),
                "watch" => Watch(connection, payload),
                _ => throw new Refusal(400, "Unsupported event"),
            };
        }
        catch (Refusal refusal) { reply = new { error = refusal.Message }; }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or IndexOutOfRangeException or FormatException or OverflowException) { reply = new { error = "Malformed event" }; }
        if (ack is { } n) await SendAsync(connection, $"43{n}" + JsonSerializer.Serialize(new[] { reply }));
    }

    object Join(Connection connection, JsonElement payload)
    {
        lock (store.Gate)
        {
            var document = store.Document(connection.Account!, Store.Text(payload, "noteId"), "viewer");
            lock (connections) connection.Documents.Add(document.Id);
            return new { state = Encoding.UTF8.GetBytes(document.Body).Select(b => (int)b) };
        }
    }

    async Task<object> UpdateAsync(Connection connection, JsonElement payload)
    {
        var state = payload.GetProperty("state").EnumerateArray().Select(v => v.GetByte()).ToArray();
        string id;
        lock (store.Gate)
        {
            var document = store.Document(connection.Account!, Store.Text(payload, "id"), "editor");
            document.Body = Encoding.UTF8.GetString(state); document.Updated = DateTime.UtcNow.ToString("O");
            id = document.Id;
        }
        await BroadcastAsync(c => c != connection && c.Documents.Contains(id), "update", new { id, state = state.Select(b => (int)b) });
        return new { };
    }

    object Watch(Connection connection, JsonElement payload)
    {
        Space space;
        lock (store.Gate) space = store.Member(connection.Account!, Store.Text(payload, "workspaceId")).Space;
        lock (connections) connection.Workspaces.Add(space.Id);
        return new { };
    }
}
