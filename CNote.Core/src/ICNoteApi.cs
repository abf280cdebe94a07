/*
 * Asynchronous, cancellable contract for the client's server calls: it checks the protocol, signs
 * in, reads the current user, workspaces and notes, creates a note and signs out.
 */
using System.Net.Http.Json;

namespace CNote.Core;

public interface ICNoteApi
{
    Task<ProtocolInfo> DiscoverAsync(CancellationToken ct = default); Task<Session> LoginAsync(string email,string password,CancellationToken ct=default); Task<User> MeAsync(CancellationToken ct=default);
    Task<Workspace[]> WorkspacesAsync(CancellationToken ct=default); Task<Note[]> NotesAsync(string workspace,CancellationToken ct=default); Task<string> CreateAsync(string workspace,string path,string kind,CancellationToken ct=default); Task LogoutAsync(CancellationToken ct=default);
}
