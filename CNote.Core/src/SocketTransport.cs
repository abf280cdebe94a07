/*
 * Realtime client speaking Socket.IO text packets over Engine.IO v4 on a ClientWebSocket. RunAsync
 * connects and reads messages until the socket closes or ct is cancelled. Along the way it answers
 * the handshake with a token-authenticated connect, replies to pings and raises Event for the
 * connection and for server events. It also completes acknowledgements that EmitAsync is waiting
 * for. The two methods share the pending dictionary. An EmitAsync call only gets its answer while
 * RunAsync is receiving. When RunAsync exits, every emit still waiting fails.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace CNote.Core;
public interface IRealtimeTransport : IAsyncDisposable
{
    event Action<string,JsonElement>? Event;
    Task RunAsync(CancellationToken ct);
    Task<JsonElement> EmitAsync(string name,JsonElement payload,CancellationToken ct=default);
}
public sealed class SocketTransport : IRealtimeTransport
{
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    Uri server; string token;
    public SocketTransport(Uri server,string token){this.server=server;this.token=token;}
    public event Action<string,JsonElement>? Event;
    readonly ClientWebSocket socket=new();
    /// <summary>
    /// ClientWebSocket allows only one send at a time. Pong replies from the loop and emits from
    /// callers could overlap, so this semaphore takes them in turn.
    /// </summary>
    readonly SemaphoreSlim writer=new(1,1);
    readonly ConcurrentDictionary<int,TaskCompletionSource<JsonElement>> pending=new();
    int sequence;
    async Task SendAsync(string text,CancellationToken ct)
    {
        await writer.WaitAsync(ct);try{await socket.SendAsync(Encoding.UTF8.GetBytes(text),WebSocketMessageType.Text,true,ct);}finally{writer.Release();}
    }
    public async Task<JsonElement> EmitAsync(string name,JsonElement payload,CancellationToken ct=default)
    {
        // Only these four event names may be sent. Any other name throws before anything is
        // written.
        if(name is not ("watch" or "join" or "update" or "cursor"))throw new ArgumentException("Unsupported protocol event");
        var id=Interlocked.Increment(ref sequence);
        var completion=new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so an acknowledgement that arrives at once still
        // finds its waiter.
        pending[id]=completion;
        try{
            // Packet id 7 for "join" is sent as 427 followed by the array ["join",payload].
            await SendAsync($"42{id}"+JsonSerializer.Serialize(new object[]{name,payload}),ct);
            // Without an acknowledgement within 15 seconds this throws a TimeoutException. The
            // finally block removes the entry in every case.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(15),ct);
        }
        finally{pending.TryRemove(id,out _);}
    }
    public async Task RunAsync(CancellationToken ct)
    {
        // The scheme becomes wss for an https server and ws otherwise. The query selects Engine.IO
        // version 4 over a plain websocket.
        var uri=new UriBuilder(new Uri(server,Protocol.SocketPath)){Scheme=server.Scheme=="https"?"wss":"ws",Query="EIO=4&transport=websocket"};
        socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(20);
        socket.Options.KeepAliveTimeout=TimeSpan.FromSeconds(10);
        try{
            await socket.ConnectAsync(uri.Uri,ct);
            var buffer=new byte[16384];
            while(socket.State==WebSocketState.Open&&!ct.IsCancellationRequested)
            {
                using var message=new MemoryStream();
                WebSocketReceiveResult result;
                do{
                    result=await socket.ReceiveAsync(buffer,ct);
                    if(result.MessageType==WebSocketMessageType.Close)return;
                    message.Write(buffer,0,result.Count);
                    // Fragments build up until the end of the message. A message longer than about
                    // 70 MB ends the loop with an error.
                    if(message.Length>70_000_000)throw new InvalidDataException("Realtime message exceeds limit");
                }while(!result.EndOfMessage);
                var text=Encoding.UTF8.GetString(message.ToArray());
                // Engine.IO "0" is the open packet, and the reply "40" is the Socket.IO connect,
                // which carries the token as its auth payload.
                if(text.StartsWith('0')){await SendAsync("40"+JsonSerializer.Serialize(new{token}),ct);continue;}
                // Engine.IO ping "2" is answered with pong "3".
                if(text=="2"){await SendAsync("3",ct);continue;}
                if(text.StartsWith("40")){Event?.Invoke("connected", Json(new{ }));continue;}
                if(text.StartsWith("44"))throw new UnauthorizedAccessException("Realtime authentication rejected. Sign in again.");
                if(text.StartsWith("42")){
                    // The first array element is the event name. The optional second element is
                    // cloned so it outlives the disposed document; when it is missing, an empty
                    // object is passed.
                    using var document=JsonDocument.Parse(text[2..]);var parts=document.RootElement;Event?.Invoke(parts[0].GetString()!,parts.GetArrayLength()>1?parts[1].Clone():Json(new{ }));continue;
                }
                if(text.StartsWith("43")){
                    var start=text.IndexOf('[');
                    // The ack id is the digits between "43" and the first '[', so "437[{...}]"
                    // gives id 7. Acks with no id or an unparsable id are skipped.
                    if(start<3||!int.TryParse(text[2..start],out var id))continue;
                    using var response=JsonDocument.Parse(text[start..]);
                    // The server's reply is the first element of the ack array. An id nobody waits
                    // for any more is ignored.
                    if(pending.TryRemove(id,out var completion))completion.TrySetResult(response.RootElement[0].Clone());
                    continue;
                }
                if(text=="41")throw new UnauthorizedAccessException("Session ended. Sign in again.");
            }
        }
        finally{foreach(var item in pending.Values)item.TrySetException(new IOException("Connection closed"));pending.Clear();}
    }
    /// <summary>
    /// Abort closes the connection at once without a close handshake, and any receive still running
    /// then ends.
    /// </summary>
    public ValueTask DisposeAsync(){socket.Abort();socket.Dispose();return ValueTask.CompletedTask;}
}
