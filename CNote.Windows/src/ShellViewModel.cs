/*
 * Holds the shell's bindable connection state, its workspaces and the loaded notes. Search and
 * backlinks read a note's body from LiveBodies when present and otherwise from Body.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CNote.Core;

namespace CNote.Windows;

public partial class ShellViewModel : ObservableObject
{
    [ObservableProperty] private string status = "Connect to your workspace";
    [ObservableProperty] private string serverUrl = "https://";
    [ObservableProperty] private string accountName = "Not connected";
    [ObservableProperty] private bool connected;
    [ObservableProperty] private Workspace? selectedWorkspace;
    public ObservableCollection<Workspace> Workspaces { get; } = [];
    public List<Note> Notes { get; } = [];
    /// <summary>
    /// Keyed by note Id.
    /// </summary>
    public Dictionary<string, string> LiveBodies { get; } = [];

    /// <summary>
    /// Matches on the path or the body, ignoring case; a null body counts as empty.
    /// </summary>
    public IEnumerable<Note> Search(string query) => Notes.Where(n => n.Path.Contains(query, StringComparison.OrdinalIgnoreCase) || (LiveBodies.GetValueOrDefault(n.Id, n.Body) ?? "").Contains(query, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Finds [[target]] or [[target|label]] links, with group 1 as the text before the pipe. A note
    /// counts if any link resolves to the target; the target itself is excluded.
    /// </summary>
    public IEnumerable<Note> Backlinks(Note target) => Notes.Where(n => n.Id != target.Id && Regex.Matches(LiveBodies.GetValueOrDefault(n.Id, n.Body) ?? "", @"\[\[([^\]|]+)(?:\|[^\]]+)?\]\]").Any(m => NoteLinks.Resolve(Notes, m.Groups[1].Value)?.Id == target.Id));
}
