/*
 * Imports a Markdown file named on the command line into a local editor tab, saves text or bytes
 * through a save picker, downloads attachments, and dispatches document, window, search, export
 * and workspace actions from buttons, keyboard accelerators, a quick-actions picker and a tools
 * flyout. Most entry points funnel into shared helpers such as NewAsync, the dialog helpers and
 * PickAsync. Open tabs live in the editors dictionary under the note id, and that id is also each
 * TabViewItem's Tag, so export finds the selected tab's host through the Tag. Repository browsing
 * fetches lists from the API and shows a chosen file read-only.
 */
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
    /// <summary>
    /// Static, so shared by every MainWindow in the process: a file already imported by one window
    /// is skipped when another window runs ImportActivatedFileAsync with the same command line.
    /// </summary>
    static readonly HashSet<string> activatedFiles = new();

    sealed record CachedTab(Note Note, string WorkspaceId);

    sealed record FolderItem(string Path, string Name)
    {
        public override string ToString() => "▱  " + Name;
    }

    sealed record FileItem(Note Note)
    {
        /// <summary>
        /// Kind "board" gets the diamond glyph; any other kind gets the lines glyph.
        /// </summary>
        public override string ToString() => (Note.Kind == "board" ? "◇  " : "≡  ") + Note.Title;
    }

    async Task ImportActivatedFileAsync()
    {
        // Skip(1) drops the executable path; the first existing argument whose lower-cased
        // extension is .md or .markdown wins, so "Notes.MD" also qualifies.
        var file = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(
            a => File.Exists(a) && Path.GetExtension(a).ToLowerInvariant() is ".md" or ".markdown");
        // Add returns false for a path already recorded, which ends the import.
        if (file is null || !activatedFiles.Add(file)) return;
        try
        {
            // Checked before reading; the thrown message reaches Status through the catch below.
            if (new FileInfo(file).Length > 500_000) throw new InvalidDataException("Markdown import is limited to 500 KB.");
            var markdown = await File.ReadAllTextAsync(file);
            // Hashing the full path plus the last-write ticks gives the same id for an unchanged
            // file and a new id once the file is modified.
            var id = "local-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(file) + File.GetLastWriteTimeUtc(file).Ticks.ToString())));
            var note = new Note(id, Path.GetFileName(file), "note", markdown, "");
            var host = new EditorHost(note, new Workspace("local", "Local files", "owner"), new Uri("https://localhost/"), "", "local", true);
            var item = new TabViewItem { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Header = note.Title + " · local", Content = host.View, Tag = id };
            // TryEnqueue runs HandleMessageAsync on this window's UI thread, where the tab and
            // controls can be touched.
            host.Message += message => DispatcherQueue.TryEnqueue(async () => await HandleMessageAsync(note, host, message));
            // The entry is registered under the same id used as the tab Tag, before
            // InitializeAsync, so export lookups by Tag find this host.
            editors[id] = (item, host, note); Tabs.TabItems.Add(item); Tabs.SelectedItem = item; EmptyState.Visibility = Visibility.Collapsed; ResizeEditors();
            await host.InitializeAsync(); ViewModel.Status = "Local file · export to save; paste into a workspace note to collaborate";
        }
        catch (Exception error) { ViewModel.Status = error.Message; }
    }

    async Task SaveAsync(string text, string name)
    {
        var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = name };
        picker.FileTypeChoices.Add("Markdown", new[] { ".md" });
        // A desktop WinUI window must hand its window handle to the picker before it can be shown.
        InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        // Null means the user cancelled, and nothing is written.
        if (file is null) return;
        await global::Windows.Storage.FileIO.WriteTextAsync(file, text);
    }

    async Task SaveBytesAsync(byte[] bytes, string name)
    {
        var picker = new global::Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = name };
        // The offered type is the name's own extension; a name without one, such as "attachment",
        // offers ".bin".
        picker.FileTypeChoices.Add("File", new[] { string.IsNullOrEmpty(Path.GetExtension(name)) ? ".bin" : Path.GetExtension(name) });
        InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;
        await global::Windows.Storage.FileIO.WriteBytesAsync(file, bytes);
    }

    async Task SaveAttachmentAsync(string uri, string name)
    {
        using var client = new HttpClient();
        // GetByteArrayAsync throws on a non-success status, and the exception propagates to the
        // caller.
        var bytes = await client.GetByteArrayAsync(new Uri(uri));
        // A null or empty name falls back to "attachment".
        await SaveBytesAsync(bytes, name is { Length: > 0 } ? name : "attachment");
    }

    async void NewNoteClicked(object s, RoutedEventArgs e) => await NewAsync("note");
    async void NewBoardClicked(object s, RoutedEventArgs e) => await NewAsync("board");
    async void AddTabClicked(TabView s, object e) => await NewAsync("note");
    void NewWindowClicked(object s, RoutedEventArgs e) => ((App)Microsoft.UI.Xaml.Application.Current).OpenWindow();
    /// <summary>
    /// Setting Handled stops the accelerator from being processed further.
    /// </summary>
    async void NewNoteShortcut(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e) { e.Handled = true; await NewAsync("note"); }
    void NewWindowShortcut(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e) { e.Handled = true; ((App)Microsoft.UI.Xaml.Application.Current).OpenWindow(); }
    void SearchShortcut(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e) { e.Handled = true; Search.Focus(FocusState.Keyboard); }
    void ExportShortcut(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        // Nothing happens unless the selected tab's Tag is a registered id; the host receives an
        // export message and carries out the export itself.
        if (Tabs.SelectedItem is TabViewItem item && item.Tag is string id && editors.TryGetValue(id, out var entry)) entry.Host.Post(new { type = "export" });
    }

    async Task CommandsAsync()
    {
        // Keys are the labels shown in the picker; values are the codes the switch below
        // dispatches on.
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
        // A null choice means the picker was dismissed; TryGetValue also ignores any text that is
        // not a known label.
        if (choice is null || !commands.TryGetValue(choice, out var command)) return;
        switch (command)
        {
            case "note": case "board": await NewAsync(command); break;
            case "window": ((App)Microsoft.UI.Xaml.Application.Current).OpenWindow(); break;
            case "search": Search.Focus(FocusState.Programmatic); break;
            // The posted type is the command code, so the message matches the one ExportShortcut
            // sends.
            case "export": if (Tabs.SelectedItem is TabViewItem item && item.Tag is string id && editors.TryGetValue(id, out var entry)) entry.Host.Post(new { type = command }); break;
            // Rename and delete act on the document in the selected tab.
            case "rename": await RenameDocumentAsync(); break;
            case "delete": await DeleteDocumentAsync(); break;
            case "members": await MembersAsync(); break;
            case "repositories": await ManageReposAsync(); break;
            case "share": await ShareFilesAsync(); break;
            case "cache": await CacheWorkspacesAsync(); break;
            case "refresh": await RefreshAsync(); break;
        }
    }
    /// <summary>
    /// The try/catch matters because an exception escaping an async void handler is not observed by
    /// any awaiting caller; errors are shown in Status instead.
    /// </summary>
    async void CommandsShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { args.Handled = true; try { await CommandsAsync(); } catch (Exception error) { ViewModel.Status = error.Message; } }

    async Task<string?> PromptAsync(string title, string label, string value = "")
    {
        var box = new TextBox { Header = label, Text = value };
        var panel = new StackPanel { Width = 440, Children = { box } };
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = title, Content = panel, PrimaryButtonText = "OK", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        var result = await dialog.ShowAsync();
        // Returns the trimmed text only when OK was pressed and something remains, so "  Draft "
        // gives "Draft", while blank input or Cancel gives null.
        return result == ContentDialogResult.Primary && box.Text.Trim() is { Length: > 0 } text ? text.Trim() : null;
    }

    async Task<bool> ConfirmAsync(string title, string detail)
    {
        // The default button is Cancel, so pressing Enter does not delete; only the Delete button
        // yields true.
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = title, Content = detail, PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    async void WorkspaceToolsClicked(object sender, RoutedEventArgs e)
    {
        // The rename and delete entries act on the document in the selected tab, as in quick
        // actions.
        var menu = new MenuFlyout(); Add("New workspace", NewWorkspaceAsync); Add("Download all workspaces for offline use", CacheWorkspacesAsync); Add("Export workspace", ExportWorkspaceAsync); Add("Rename or move current document", RenameDocumentAsync); Add("Delete current document", DeleteDocumentAsync); Add("Workspace members", MembersAsync); Add("Code repositories", ManageReposAsync); Add("Share files / push to Git", () => ShareFilesAsync()); Add("Refresh", RefreshAsync);
        // The flyout is anchored to the clicked control, which must be a FrameworkElement for the
        // cast.
        menu.ShowAt((FrameworkElement)sender);
        // Each item catches its action's exception and shows the message in Status.
        void Add(string label, Func<Task> action) { var item = new MenuFlyoutItem { Text = label }; item.Click += async (_, _) => { try { await action(); } catch (Exception error) { ViewModel.Status = error.Message; } }; menu.Items.Add(item); }
    }

    async Task RepositoriesAsync()
    {
        if (api is null || ViewModel.SelectedWorkspace is not { } workspace) return;
        var repos = await api.RequestAsync<JsonElement>(HttpMethod.Get, $"workspaces/{workspace.Id}/repositories");
        // Builds labels like "docs · 12 files"; the count part is dropped when the repository has
        // no file_count.
        var labels = repos.EnumerateArray().Select(r => $"{r.GetProperty("name").GetString()}{(r.TryGetProperty("file_count", out var n) ? $" · {n.GetInt32()} files" : "")}").ToList();
        // With no repositories a placeholder entry is shown; choosing it finds no index in the
        // empty labels list.
        var choice = await PickAsync("Code repositories", labels.Count == 0 ? new() { "No Git repositories" } : labels);
        // The choice is mapped back by label position, so duplicate labels always resolve to the
        // first repository with that label.
        var index = Array.IndexOf(labels.ToArray(), choice);
        // ElementAt walks the same array in the same order the labels were built from, so the
        // index lines up.
        if (index >= 0) await BrowseRepositoryAsync(repos.EnumerateArray().ElementAt(index).GetProperty("id").GetString()!);
    }

    async Task BrowseRepositoryAsync(string id)
    {
        if (api is null) return;
        var files = await api.RequestAsync<JsonElement>(HttpMethod.Get, $"repositories/{id}/files");
        // An empty repository only shows a "No files" notice.
        if (files.GetArrayLength() == 0) { await PickAsync("Repository", new() { "No files" }); return; }
        var list = new ListView { Width = 520, Height = 340 };
        foreach (var entry in files.EnumerateArray()) list.Items.Add(entry.GetProperty("path").GetString());
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Repository files", Content = list, PrimaryButtonText = "View", CloseButtonText = "Close" };
        // Continues only when View was pressed with a path selected.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || list.SelectedItem is not string path) return;
        // Looks the entry up again by path; if paths repeat, the first match is shown.
        var file = files.EnumerateArray().First(f => f.GetProperty("path").GetString() == path);
        // Content arrives as base64 and is decoded as UTF-8; invalid base64 throws a
        // FormatException.
        var bytes = Convert.FromBase64String(file.GetProperty("content").GetString()!);
        var text = Encoding.UTF8.GetString(bytes);
        var box = new TextBox { Text = text, IsReadOnly = true, AcceptsReturn = true, Width = 720, Height = 420 };
        await new ContentDialog { XamlRoot = Content.XamlRoot, Title = path, Content = box, CloseButtonText = "Close" }.ShowAsync();
    }
}
