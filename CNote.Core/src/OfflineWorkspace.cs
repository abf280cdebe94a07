/*
 * Copies workspaces into a local cache so they can be used offline. It opens a realtime socket and
 * runs its receive loop in the background, then waits for the "connected" event. For each
 * workspace, it fetches the note list over REST and caches it. It then joins each note over the
 * socket to cache the note's state array, and reads every attachment the note body references.
 * Whether the download succeeds or fails, the finally block cancels the receive loop and waits for
 * it to end.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CNote.Core;

public sealed class OfflineWorkspace
{
    readonly ApiClient api;
    readonly string token, partition;
    readonly LocalCache cache;
    public OfflineWorkspace(ApiClient api,string token,LocalCache cache,string partition) =>
        (this.api,this.token,this.cache,this.partition)=(api,token,cache,partition);

    public async Task DownloadAsync(Workspace[] workspaces,Action<string> status,CancellationToken ct)
    {
        // Continuations run asynchronously because the receive loop raises the event. Otherwise
        // the rest of the download would run on that loop and block the join replies it waits for.
        var ready=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var socket=new SocketTransport(api.Server,token);
        socket.Event+=(name,_)=>{if(name=="connected")ready.TrySetResult();};
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(ct);
        var running=socket.RunAsync(lifetime.Token);
        try
        {
            // Resumes when the socket connects or its loop ends, whichever comes first. It throws
            // a TimeoutException after 25 seconds, or earlier if ct is cancelled.
            await Task.WhenAny(ready.Task,running).WaitAsync(TimeSpan.FromSeconds(25),ct);
            if(!ready.Task.IsCompletedSuccessfully)
            {
                // If the loop ended first, awaiting it rethrows the loop's own error, such as
                // rejected authentication, before the generic error below.
                await running;
                throw new IOException("Offline download connection closed");
            }
            var attachments=new AttachmentStore(api,cache,partition);
            await attachments.FlushAsync();
            foreach(var workspace in workspaces)
            {
                var notes=await api.NotesAsync(workspace.Id,ct);
                await cache.SaveAsync(partition,$"notes:{workspace.Id}",notes,ct);
                for(var i=0;i<notes.Length;i++)
                {
                    var note=notes[i];
                    status($"Saving {workspace.Name} · {i+1}/{notes.Length}");
                    var response=await socket.EmitAsync("join",JsonSerializer.SerializeToElement(new{noteId=note.Id}),ct);
                    if(response.TryGetProperty("error",out var error))throw new IOException(error.GetString());
                    await cache.SaveAsync(partition,$"state:{note.Id}",
                        response.GetProperty("state").EnumerateArray().Select(v=>v.GetInt32()).ToArray(),ct);
                    var ids=Regex.Matches(note.Body??"",@"(?:cnote://attachment/|\""attachment\""\s*:\s*\"")([0-9a-f-]{36})")
                        .Select(m=>m.Groups[1].Value).Distinct();
                    foreach(var id in ids)
                        await attachments.ReadAsync(workspace.Id,id);
                }
            }
            status("Workspaces saved on this PC");
        }
        finally
        {
            // Cancelling the linked source stops the background loop, and the expected
            // cancellation is swallowed so it cannot replace an earlier exception.
            lifetime.Cancel();
            try{await running;}catch(OperationCanceledException){}
        }
    }
}
