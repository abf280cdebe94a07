/*
 * Shared protocol rules for a c-note server. Discovery info must report major version 1 and the
 * fixed REST and realtime paths. A user-entered address is turned into a root URI. A link target
 * resolves to a note only when exactly one note matches.
 */
using System.Text.Json;

namespace CNote.Core;

public sealed record ProtocolInfo(string Version, string Rest, string Websocket, string[]? Capabilities = null);
public static class Protocol
{
    public const string Version = "1.1.0";
    public const string Api = "api/v1/";
    public const string SocketPath = Api + "realtime/socket.io/";
    public static void Validate(ProtocolInfo info)
    {
        // Only the major version is compared, so "1.4.2" passes and "2.0.0" fails. A trailing
        // slash on the websocket path is ignored.
        if (info.Version.Split('.')[0] != "1" || info.Rest != "/api/v1" || info.Websocket.TrimEnd('/') != "/api/v1/realtime/socket.io")
            throw new NotSupportedException($"Unsupported c-note protocol {info.Version}. Update this client before connecting.");
    }
}
public static class ServerAddress
{
    public static Uri Parse(string value)
    {
        value = value.Trim();
        if (!value.Contains("://")) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback)) || uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("Use an HTTPS server URL (HTTP is allowed only on localhost).");
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }
}
public static class NoteLinks
{
    /// <summary>
    /// Trims the value and drops one trailing ".md" in any letter case, so " Ideas.MD " becomes
    /// "Ideas".
    /// </summary>
    static string Normalize(string value) => value.Trim().EndsWith(".md", StringComparison.OrdinalIgnoreCase) ? value.Trim()[..^3] : value.Trim();
    public static Note? Resolve(IEnumerable<Note> notes, string target)
    {
        target = Normalize(target);
        var exact = notes.Where(n => string.Equals(Normalize(n.Path), target, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (exact.Length == 1) return exact[0];
        // A target containing a slash is treated as a path only and gets no title fallback.
        if (target.Contains('/')) return null;
        var title = notes.Where(n => string.Equals(n.Title, target, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Two notes with the same title make the link ambiguous, so the method returns null.
        return title.Length == 1 ? title[0] : null;
    }
}
