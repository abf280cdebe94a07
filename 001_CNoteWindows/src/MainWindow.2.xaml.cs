using CNote.Core;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using WinRT.Interop;

namespace CNote.Windows;

public sealed partial class MainWindow
{
    static readonly HashSet<string> activatedFiles = new();

    sealed record CachedTab(Note Note, string WorkspaceId);

    sealed record FolderItem(string Path, string Name)
    {
        public override string ToString() => "▱  " + Name;
    }

    sealed record FileItem(Note Note)
    {
        public override string ToString() => (Note.Kind == "board" ? "◇  " : "≡  ") + Note.Title;
    }

    async Task ImportActivatedFileAsync()
    {
        // Only the first command-line argument that names an existing .md or .markdown file
        // (case-insensitive) is imported; any others are ignored.
        var file = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(
            a => File.Exists(a) && Path.GetExtension(a).ToLowerInvariant() is ".md" or ".markdown");
        // The set is static, so each launch file is imported only once per process, even when more
        // windows run this method; a second window opened with the same arguments opens no
        // duplicate tab.
        if (file is null || !activatedFiles.Add(file)) return;
        try
        {
            // Size is checked before reading so a large file never gets loaded into memory; the
            // thrown message ends up in the status bar.
            if (new FileInfo(file).Length > 500_000) throw new InvalidDataException("Markdown import is limited to 500 KB.");
            var markdown = await File.ReadAllTextAsync(file);
            // The id hashes the full path together with the last-write ticks, so reopening an
            // unchanged file gives the same tab id, while an edited file gets a new id and its own
            // tab.
            var id = "local-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(file) + File.GetLastWriteTimeUtc(file).Ticks.ToString())));
            var note = new Note(id, Path.GetFileName(file), "note", markdown, "");
            var host = new EditorHost(note, new Workspace("local", "Local files", "owner"), new Uri("https://localhost/"), "", "local", true);
            var item = new TabViewItem { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Header = note.Title + " · local", Content = host.View, Tag = id };
            // Editor messages are re-queued onto the window's dispatcher before handling, because
            // the handler touches UI state.
            host.Message += message => DispatcherQueue.TryEnqueue(async () => await HandleMessageAsync(note, host, message));
            // The tab must be registered in editors and shown before InitializeAsync runs, since
            // messages from the editor look up the tab by this id.
            editors[id] = (item, host, note); Tabs.TabItems.Add(item); Tabs.SelectedItem = item; EmptyState.Visibility = Visibility.Collapsed; ResizeEditors();
            await host.InitializeAsync(); ViewModel.Status = "Local file · export to save; paste into a workspace note to collaborate";
        }
        catch (Exception error) { ViewModel.Status = error.Message; }
    }

    async Task SaveAsync(string text, string name)
    {
        var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = name };
        picker.FileTypeChoices.Add("Markdown", new[] { ".md" });
        InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;
        await global::Windows.Storage.FileIO.WriteTextAsync(file, text);
    }

    async Task SaveBytesAsync(byte[] bytes, string name)
    {
        var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = name };
        picker.FileTypeChoices.Add("Markdown", new[] { ".md", ".pdf" });
        InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;
        await global::Windows.Storage.FileIO.WriteBytesAsync(file, bytes);
    }

    async Task SaveAttachmentAsync(string uri, string name)
    {
        using var client = new HttpClient();
        var bytes = await client.GetByteArrayAsync(new Uri(uri));
        // An empty or null name falls back to "attachment".
        await SaveBytesAsync(bytes, name is { Length: > 0 } ? name : "attachment");
    }

    async void NewNoteClicked(object s, RoutedEventArgs e) => await NewAsync("note");
    async void NewBoardClicked(object s, RoutedEventArgs e) => await NewAsync("board");
    async void AddTabClicked(TabView s, object e) => await NewAsync("note");
    void NewWindowClicked(object s, RoutedEventArgs e) => ((App)Microsoft.UI.Xaml.Application.Current).OpenWindow();
    async void NewNoteShortcut(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e) { e.Handled = true; await NewAsync("note"); }
    void NewWindowShortcut(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e) { e.Handled = true; ((App)Microsoft.UI.Xaml.Application.Current).OpenWindow(); }
    void SearchShortcut(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e) { e.Handled = true; Search.Focus(FocusState.Keyboard); }
    void ExportShortcut(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        // Export is handled inside the editor, so only a message is posted; with no selected
        // editor tab the shortcut does nothing.
        if (Tabs.SelectedItem is TabViewItem item && item.Tag is string id && editors.TryGetValue(id, out var entry)) entry.Host.Post(new { type = "export" });
    }

    async Task CommandsAsync()
    {
        var commands = new System.Collections.Generic.Dictionary<string, string>
        {
            ["New document"] = "note",
            ["New board"] = "board",
            ["Rename or move current document"] = "rename",
            ["Delete current document"] = "delete",
            ["Workspace members"] = "members",
            ["Code repositories"] = "repositories",
            ["Share markdown · export or push"] = "share",
            ["Download all workspaces offline"] = "cache",
            ["New editor window"] = "window",
            ["Export current document"] = "export",
            ["Refresh"] = "refresh",
            ["Search"] = "search"
        };
        var choice = await PickAsync("Quick actions", commands.Keys.ToList());
        // A dismissed picker returns null, and only labels from the dictionary map to a command.
        if (choice is null || !commands.TryGetValue(choice, out var command)) return;
        switch (command)
        {
            case "note": case "board": await NewAsync(command); break;
            case "window": ((App)Microsoft.UI.Xaml.Application.Current).OpenWindow(); break;
            case "search": Search.Focus(FocusState.Programmatic); break;
            case "export": if (Tabs.SelectedItem is TabViewItem item && item.Tag is string id && editors.TryGetValue(id, out var entry)) entry.Host.Post(new { type = command }); break;
            // RenameAsync's flag is true for rename and false for delete.
            case "rename": case "delete": if (current is not null) await RenameAsync(current, command == "rename"); break;
            case "members": await MembersAsync(); break;
            case "repositories": await RepositoriesAsync(); break;
            case "share": await ShareFilesAsync(); break;
            case "cache": await CacheWorkspacesAsync(); break;
            case "refresh": await RefreshAsync(); break;
        }
    }
    async void CommandsShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { args.Handled = true; await CommandsAsync(); }

    async Task<string?> PromptAsync(string title, string label, string value = "")
    {
        var box = new TextBox { Header = label, Text = value };
        var panel = new StackPanel { Width = 440, Children = { box } };
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = title, Content = panel, PrimaryButtonText = "OK", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        var result = await dialog.ShowAsync();
        // Blank or whitespace-only input counts as cancelled and returns null; other input comes
        // back trimmed.
        return result == ContentDialogResult.Primary && box.Text.Trim() is { Length: > 0 } text ? text.Trim() : null;
    }

    async Task<bool> ConfirmAsync(string title, string detail)
    {
        // Close is the default button, so pressing Enter cancels instead of deleting.
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = title, Content = detail, PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    async void WorkspaceToolsClicked(object sender, RoutedEventArgs e)
    {
        // The rename and delete entries pass current with the null-forgiving operator; unlike the
        // quick-actions path, no null check is made first.
        var menu = new MenuFlyout(); Add("New workspace", () => CreateWorkspaceAsync()); Add("Download all workspaces for offline use", CacheWorkspacesAsync); Add("Export workspace", () => ExportWorkspaceAsync()); Add("Rename or move current document", () => RenameAsync(current!, true)); Add("Delete current document", () => RenameAsync(current!, false)); Add("Workspace members", MembersAsync); Add("Code repositories", RepositoriesAsync); Add("Share files / push to Git", () => ShareFilesAsync()); Add("Refresh", RefreshAsync);
        menu.ShowAt((FrameworkElement)sender);
        // Each menu action is wrapped so its exceptions show in the status bar; an exception in an
        // async void click handler would otherwise escape with nothing to catch it.
        void Add(string label, Func<Task> action) { var item = new MenuFlyoutItem { Text = label }; item.Click += async (_, _) => { try { await action(); } catch (Exception error) { ViewModel.Status = error.Message; } }; menu.Items.Add(item); }
    }

    async Task ShareFilesAsync(Note[]? selectedNotes = null)
    {
        // With no explicit selection, every non-board note in the repository is exported; boards
        // have no Markdown body to write.
        var notes = selectedNotes ?? repository.Notes.Where(n => n.Kind != "board").ToArray();
        if (notes.Length == 0) throw new InvalidOperationException("No Markdown documents.");
        var folder = await PickFolderAsync();
        if (folder is null) return;
        var summary = new System.Text.StringBuilder("<h1>C-note Markdown</h1>").Append("<div class=\"notes\"><div class=\"head\"><span>Title</span><span>Updated</span><span>Words</span><span>Tags</span></div>");
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (var note in notes)
        {
            // Names are compared case-insensitively, so titles differing only in case still get
            // distinct files; a clash retries with " 2", " 3" and so on, e.g. two "Plan" notes
            // become "Plan.md" and "Plan 2.md".
            var name = Naming.SafeFileName(note.Title + ".md"); for (var n = 2; !names.Add(name); n++) name = Naming.SafeFileName(note.Title + $" {n}.md");
            await File.WriteAllTextAsync(Path.Combine(folder, name), note.Content);
            // Titles, tags and file names pass through E before being placed in the HTML, while
            // note bodies are turned into HTML by Markdown.Html.
            summary.Append($"<div class=\"row\"><div class=\"cell\">{E(note.Title)}</div><div class=\"cell\">{time(note.UpdatedMs)}</div><div class=\"cell\">{note.WordCount}</div><div class=\"cell\">{E(string.Join(", ", note.Tags))}</div></div>");
            summary.AppendLine($"<h2><a href=\"{E(name)}\">{E(note.Title)}</a></h2>{Markdown.Html(note.Content)}");
        }
        var gitCount = 0;
        // The Git step runs before the summary, .gitignore and PDF files are written, so the
        // commit holds only the Markdown files written so far.
        if (MessageBox("Also create a local Git repository in the chosen folder?", "Create commit without pushing?", 4) == 6)
        {
            if (!Run(Git(folder, "init"))) throw new InvalidOperationException("git init failed. Is Git installed?");
            // If add or commit fails, the exception stops the export before the HTML, .gitignore
            // and PDF files are written.
            if (!Run(Git(folder, "add .")) || !Run(Git(folder, $"commit -m \"C-note shared {DateTime.UtcNow:u}\""))) throw new InvalidOperationException("Git commit failed.");
            gitCount = notes.Length; ViewModel.Status = $"Shared {notes.Length} document{(notes.Length == 1 ? "" : "s")} and committed locally";
        }
        summary.Append("</div>");
        summary.Append("<style>body{font:16px Arial;color:#1c2127;max-width:1080px;margin:40px auto;padding:24px}.rows{border:1px solid #cdd4e3;border-radius:10px;padding:18px;margin:24px 0}.head,.row{display:grid;grid-template-columns:30% 22% 12% 30%;gap:20px;align-items:start;min-width:920px}.head{font-weight:600;background:#f6f8fb;border:1px solid #e0e6ef;border-radius:8px;padding:12px}.cell{padding:14px;border-bottom:1px solid #eef1f6;line-height:1.55;white-space:normal;overflow-wrap:anywhere}.notes{display:grid;gap:28px;margin-top:28px;max-width:1060px}code{background:#f0f3f8;padding:2px 5px;border-radius:4px}blockquote{border-left:4px solid #cdd4e3;margin:12px 0;padding-left:18px;color:#565f73}</style>");
        await File.WriteAllTextAsync(Path.Combine(folder, "c-note-documents.html"), summary.ToString());
        await File.WriteAllTextAsync(Path.Combine(folder, ".gitignore"), "*.tmp\n");
        var pdfFailed = false;
        // A PDF failure is caught here so the files already written are kept and the status still
        // reports them; pdfFailed stops the later success message from overwriting this one.
        try { await File.WriteAllBytesAsync(Path.Combine(folder, "c-note-documents.pdf"), Pdf(notes)); } catch (Exception error) { pdfFailed = true; ViewModel.Status = $"Markdown, HTML and .gitignore exported, but PDF failed: {error.Message}"; }
        // gitCount stays 0 unless the commit step succeeded, which drops the commit clause from
        // the status.
        if (!pdfFailed) ViewModel.Status = $"Exported {notes.Length} Markdown document{(notes.Length == 1 ? "" : "s")}, HTML, PDF" + (gitCount == 0 ? "" : $", and committed {gitCount}");
    }

    async Task MembersAsync()
    {
        // Without a selected workspace or a token the command does nothing and shows nothing.
        if (WorkspaceId is null || AccessToken is null) return;
        var members = await Api.GetJsonAsync($"{ApiBaseUrl}/api/workspaces/{WorkspaceId}/members", AccessToken, ServerId);
        var rows = members.EnumerateArray().Select(m => $"{m.GetProperty("username").GetString()} — {m.GetProperty("role").GetString()}").ToList();
        await PickAsync("Members", rows.Count == 0 ? new() { "No members" } : rows);
    }

    async Task RepositoriesAsync()
    {
        if (WorkspaceId is null || AccessToken is null) return;
        var repos = await Api.GetJsonAsync($"{ApiBaseUrl}/api/workspaces/{WorkspaceId}/repositories", AccessToken, ServerId);
        // file_count is optional; repositories without it show only their name.
        var labels = repos.EnumerateArray().Select(r => $"{r.GetProperty("name").GetString()}{(r.TryGetProperty("file_count", out var n) ? $" · {n.GetInt32()} files" : "")}").ToList();
        var choice = await PickAsync("Code repositories", labels.Count == 0 ? new() { "No Git repositories" } : labels);
        // The chosen label is mapped back by position, which relies on labels keeping the same
        // order as the JSON array; the "No Git repositories" placeholder is not in labels and
        // gives -1.
        var index = Array.IndexOf(labels.ToArray(), choice);
        if (index >= 0) await BrowseRepositoryAsync(repos.EnumerateArray().ElementAt(index).GetProperty("id").GetString()!);
    }

    async Task BrowseRepositoryAsync(string id)
    {
        // Callers reach this only after RepositoriesAsync has checked that AccessToken is not
        // null.
        var files = await Api.GetJsonAsync($"{ApiBaseUrl}/api/repositories/{id}/files", AccessToken!, ServerId);
        if (files.GetArrayLength() == 0) { await PickAsync("Repository", new() { "No files" }); return; }
        var list = new ListView { Width = 520, Height = 340 };
        foreach (var entry in files.EnumerateArray()) list.Items.Add(entry.GetProperty("path").GetString());
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Repository files", Content = list, PrimaryButtonText = "View", CloseButtonText = "Close" };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || list.SelectedItem is not string path) return;
        // First is safe here because the selected path was taken from this same array.
        var file = files.EnumerateArray().First(f => f.GetProperty("path").GetString() == path);
        // File content arrives Base64-encoded and is shown as UTF-8 text.
        var bytes = Convert.FromBase64String(file.GetProperty("content").GetString()!);
        var text = Encoding.UTF8.GetString(bytes);
        var box = new TextBox { Text = text, IsReadOnly = true, AcceptsReturn = true, Width = 720, Height = 420 };
        await new ContentDialog { XamlRoot = Content.XamlRoot, Title = path, Content = box, CloseButtonText = "Close" }.ShowAsync();
    }
}
