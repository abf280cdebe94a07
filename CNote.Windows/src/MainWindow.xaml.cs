/*
 * Runs the main window of a note client. It loads workspaces and note catalogues from the API, or
 * from a local cache when that fails, and turns note paths into a folder tree. Notes open in tabs,
 * each backed by one editor host. Cache entries are stored under the current partition, and the
 * open tabs and the selected workspace persist there. The flags loading, refreshing, restoringTabs
 * and rebuildingTree stop async event handlers from re-entering one another. Until api, token and
 * partition are set, most methods return without doing anything.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CNote.Core;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace CNote.Windows;

public sealed partial class MainWindow : Window
{
    public ShellViewModel ViewModel { get; } = new();
    private readonly LocalCache cache = new(Path.Combine(AccountStore.Root, "cache"));
    /// <summary>
    /// Keyed by note id, so each note has at most one tab; opening it again selects the existing
    /// tab.
    /// </summary>
    private readonly Dictionary<string, (TabViewItem Tab, EditorHost Host, Note Note)> editors = [];
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Has a single permit, and callers take it with WaitAsync(0), so a download requested while
    /// another is running is skipped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim offlineGate = new(1, 1);
    /// <summary>
    /// Holds folder keys with a trailing slash, such as "a/b/", matching the keys that BuildTree
    /// builds.
    /// </summary>
    private readonly HashSet<string> expandedFolders = [];
    private ApiClient? api; private AccountProfile? profile; private string? token;
    private string? partition; private bool loading, refreshing, closing, restoringTabs, rebuildingTree;

    public MainWindow()
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        global::Windows.Graphics.RectInt32 area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // The window is capped at 1380 by 900 and centred in the work area. With a 1920 by 1040
        // work area it becomes 1380 by 900, placed at X offset (1920-1380)/2 = 270 and Y offset
        // 70.
        int width = Math.Min(1380, area.Width - 32), height = Math.Min(900, area.Height - 32);
        AppWindow.MoveAndResize(new(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height));
        Root.SizeChanged += (_, _) => ResizeEditors();
        var shareFlyout = new MenuFlyout();
        var shareItem = new MenuFlyoutItem { Text = "Share or push to Git…" };
        shareItem.Click += async (_, _) => { try { await ShareSelectedFileAsync(); } catch (Exception error) { ViewModel.Status = error.Message; } };
        shareFlyout.Items.Add(shareItem);
        Files.ContextFlyout = shareFlyout;
        if (Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported()) SystemBackdrop = new MicaBackdrop();
        // The session is restored before the activated file is imported, and the periodic refresh
        // is started without being awaited.
        Root.Loaded += async (_, _) => { await TryRestoreSessionAsync(); await ImportActivatedFileAsync(); _ = BackgroundRefreshAsync(); };
        AppWindow.Closing += async (_, args) => {
            if (closing) return;
            // The first close is cancelled so that editor hosts can be disposed asynchronously.
            // closing is set only after disposal succeeds, so the second Close() gets through. If
            // disposal throws, the window stays open.
            args.Cancel = true;
            try { foreach (var item in editors.Values) await item.Host.DisposeAsync(); lifetime.Cancel(); api?.Dispose(); closing = true; Close(); }
            catch (Exception exception) { ViewModel.Status = "Could not save local state. Keep this window open and export your work: " + exception.Message; }
        };
    }
    /// <summary>
    /// Reserves 126 pixels for the surrounding chrome, with a 160-pixel minimum; a root height of
    /// 250 gives 124, which is raised to 160.
    /// </summary>
    private void ResizeEditors() { foreach (var item in editors.Values) item.Host.View.Height = Math.Max(160, Root.ActualHeight - 126); }
    private async Task ShareSelectedFileAsync() { if (Files.SelectedNode?.Content is FileItem item) await ShareFilesAsync([item.Note]); }

    private async Task LoadWorkspacesAsync()
    {
        var workspaces = await api!.WorkspacesAsync();
        await cache.SaveAsync(partition!, "workspaces", workspaces);
        // While loading is true, WorkspaceChanged ignores the selection churn caused by clearing
        // and refilling the collection.
        loading = true;
        ViewModel.Workspaces.Clear(); foreach (var item in workspaces) ViewModel.Workspaces.Add(item); loading = false;
        if (workspaces.Length > 0)
        {
            var selected = await cache.ReadAsync<string>(partition!, "selected-workspace");
            // FindIndex returns -1 when the saved id is missing or null, and Math.Max turns that
            // into 0, the first workspace.
            WorkspacePicker.SelectedIndex = Math.Max(0, Array.FindIndex(workspaces, w => w.Id == selected));
        }
        await RestoreTabsAsync();
        // Offline caching is started without being awaited, so the connection status appears
        // without waiting for downloads.
        _ = CacheWorkspacesAsync();
        ViewModel.Connected = true; ViewModel.Status = "Connected to " + api.Server.Host;
    }
    private async Task SaveTabsAsync()
    {
        // Saving is skipped while tabs are being restored, so the partly reopened set doesn't
        // overwrite the saved list. Tabs from the "local" workspace are never persisted.
        if (partition is null || restoringTabs) return;
        await cache.SaveAsync(partition, "open-tabs", editors.Values.Where(e => e.Host.WorkspaceId != "local").Select(e => new CachedTab(e.Note, e.Host.WorkspaceId)).ToArray());
    }
    private async Task RestoreTabsAsync()
    {
        // Restores only into an empty tab strip.
        if (partition is null || editors.Count > 0) return;
        restoringTabs = true;
        try
        {
            var tabs = await cache.ReadAsync<CachedTab[]>(partition, "open-tabs") ?? [];
            // A saved tab whose workspace is no longer listed is dropped without notice.
            foreach (var tab in tabs) if (ViewModel.Workspaces.FirstOrDefault(w => w.Id == tab.WorkspaceId) is { } workspace) await OpenAsync(tab.Note, workspace);
        }
        finally { restoringTabs = false; }
    }
    private async Task BackgroundRefreshAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            // Refreshes the catalogue and offline cache once a minute until lifetime is cancelled;
            // the cancellation ends the loop quietly.
            while (await timer.WaitForNextTickAsync(lifetime.Token)) { await RefreshAsync(); await CacheWorkspacesAsync(); }
        }
        catch (OperationCanceledException) { }
    }

    private async Task CacheWorkspacesAsync()
    {
        if (api is null || token is null || partition is null || !await offlineGate.WaitAsync(0)) return;
        try
        {
            // Progress text can arrive off the UI thread, so each status update is queued on the
            // dispatcher.
            await new OfflineWorkspace(api, token, cache, partition).DownloadAsync(ViewModel.Workspaces.ToArray(), text => DispatcherQueue.TryEnqueue(() => ViewModel.Status = text), lifetime.Token);
        }
        catch (Exception) { ViewModel.Status = "Offline · cached documents remain available"; }
        finally { offlineGate.Release(); }
    }

    private async Task LoadOfflineAsync()
    {
        // Mirrors LoadWorkspacesAsync using only cached data, without starting the offline
        // download.
        var workspaces = await cache.ReadAsync<Workspace[]>(partition!, "workspaces") ?? [];
        loading = true;
        ViewModel.Workspaces.Clear(); foreach (var item in workspaces) ViewModel.Workspaces.Add(item); loading = false;
        if (workspaces.Length > 0)
        {
            var selected = await cache.ReadAsync<string>(partition!, "selected-workspace");
            WorkspacePicker.SelectedIndex = Math.Max(0, Array.FindIndex(workspaces, w => w.Id == selected));
        }
        await RestoreTabsAsync();
    }

    private async void WorkspaceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loading || WorkspacePicker.SelectedItem is not Workspace workspace) return;
        ViewModel.SelectedWorkspace = workspace;
        // The choice is saved before refreshing, so it is restored even if the refresh fails.
        if (partition is not null) await cache.SaveAsync(partition, "selected-workspace", workspace.Id);
        await RefreshAsync();
    }
    private async Task RefreshAsync()
    {
        // A refresh requested while one is running is dropped; the workspace check below makes up
        // for a workspace change.
        if (refreshing || api is null || partition is null || ViewModel.SelectedWorkspace is not { } workspace) return;
        refreshing = true;
        try
        {
            Note[] notes;
            try
            {
                notes = await api.NotesAsync(workspace.Id);
                await cache.SaveAsync(partition, "notes:" + workspace.Id, notes);
            }
            catch (Exception) { notes = await cache.ReadAsync<Note[]>(partition, "notes:" + workspace.Id) ?? []; ViewModel.Status = "Offline catalog · reconnecting automatically"; }
        // The workspace may have changed while the catalogue was loading; a late result for the
        // old workspace is dropped so it does not overwrite the newer tree, and the new
        // workspace's catalogue, whose own refresh was dropped meanwhile, is loaded instead.
        if (ViewModel.SelectedWorkspace?.Id != workspace.Id) { refreshing = false; await RefreshAsync(); return; }
        // The catalogue is replaced wholesale, then the tree and backlinks are rebuilt from it.
        ViewModel.Notes.Clear(); ViewModel.Notes.AddRange(notes); BuildTree(); UpdateBacklinks();
        }
        finally { refreshing = false; }
    }

    private void BuildTree()
    {
        // Returns when the tree control does not exist yet.
        if (Files is null) return;
        void Remember(IEnumerable<TreeViewNode> nodes)
        {
            // Expansion is recorded only when the search box is empty, because a search forces
            // every folder open and that state must not be remembered.
            foreach (var node in nodes) { if (node.Content is FolderItem folder && string.IsNullOrWhiteSpace(Search.Text)) { if (node.IsExpanded) expandedFolders.Add(folder.Path); else expandedFolders.Remove(folder.Path); } Remember(node.Children); }
        }
        // When BuildTree is re-entered mid-rebuild, the half-built tree isn't read back as
        // expansion state.
        if (!rebuildingTree) Remember(Files.RootNodes);
        rebuildingTree = true;
        Files.RootNodes.Clear();
        var folders = new Dictionary<string, TreeViewNode>();
        foreach (var note in ViewModel.Search(Search.Text ?? "").OrderBy(n => n.Path, StringComparer.OrdinalIgnoreCase))
        {
            TreeViewNode? parent = null; var current = "";
            // SkipLast drops the file name. For "a/b/c.md" this creates or reuses folders "a/" and
            // "a/b/", and the file goes under "a/b/"; a path with no slash lands at the root.
            foreach (var part in note.Path.Split('/').SkipLast(1))
            {
                current += part + "/";
                if (!folders.TryGetValue(current, out var folderNode))
                {
                    // A new folder node is expanded while searching, or when its key was expanded
                    // before the rebuild.
                    folderNode = new() { Content = new FolderItem(current, part), IsExpanded = !string.IsNullOrWhiteSpace(Search.Text) || expandedFolders.Contains(current) };
                    folders[current] = folderNode;
                    if (parent is null) Files.RootNodes.Add(folderNode); else parent.Children.Add(folderNode);
                }
                parent = folderNode;
            }
            var fileNode = new TreeViewNode { Content = new FileItem(note) };
            if (parent is null) Files.RootNodes.Add(fileNode); else parent.Children.Add(fileNode);
        }
        void Sort(IList<TreeViewNode> nodes)
        {
            // Folders come before files, then nodes are ordered by displayed text, ignoring case,
            // at every level recursively.
            var ordered = nodes.OrderBy(n => n.Content is FolderItem ? 0 : 1).ThenBy(n => n.Content.ToString(), StringComparer.OrdinalIgnoreCase).ToArray();
            nodes.Clear();
            foreach (var child in ordered) { nodes.Add(child); Sort(child.Children); }
        }
        Sort(Files.RootNodes);
        rebuildingTree = false;
    }
    private void RevealNote(string id)
    {
        bool Reveal(TreeViewNode node)
        {
            if (node.Content is FileItem file && file.Note.Id == id) { Files.SelectedNode = node; return true; }
            // Uses |= rather than short-circuiting, so every child is visited. Only ancestors of
            // the matching file are expanded.
            var found = false; foreach (var child in node.Children) found |= Reveal(child); if (found) node.IsExpanded = true; return found;
        }
        foreach (var root in Files.RootNodes) Reveal(root);
    }
    private void SearchChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) => BuildTree();
    private async void FileInvoked(TreeView sender, TreeViewItemInvokedEventArgs args) { if (args.InvokedItem is TreeViewNode { Content: FileItem item }) await OpenAsync(item.Note); }

    private async Task OpenAsync(Note note, Workspace? workspace = null)
    {
        RevealNote(note.Id);
        // The note is revealed in the tree before the duplicate check, so re-opening an open note
        // still selects its node.
        if (editors.TryGetValue(note.Id, out var existing)) { Tabs.SelectedItem = existing.Tab; return; }
        workspace ??= ViewModel.SelectedWorkspace;
        // workspace ??= falls back to the current selection, so tree and backlink opens use it
        // while restored tabs keep their own.
        if (api is null || token is null || partition is null || workspace is null) return;
        var host = new EditorHost(note, workspace, api.Server, token, partition, false);
        var tab = new TabViewItem { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Header = note.Title, IconSource = new SymbolIconSource { Symbol = note.Kind == "board" ? Symbol.Edit : Symbol.Document }, Content = host.View, Tag = note.Id };
        // Host events may fire off the UI thread, so messages and catalogue refreshes are queued
        // on the dispatcher.
        host.Message += message => DispatcherQueue.TryEnqueue(async () => await HandleMessageAsync(note, host, message));
        host.Catalog += () => DispatcherQueue.TryEnqueue(async () => await RefreshAsync());
        // The tab is registered before InitializeAsync, so if initialization fails the tab stays
        // open and the error shows in the status.
        editors[note.Id] = (tab, host, note); Tabs.TabItems.Add(tab); Tabs.SelectedItem = tab; EmptyState.Visibility = Visibility.Collapsed;
        try { ResizeEditors(); await host.InitializeAsync(); await SaveTabsAsync(); UpdateBacklinks(); }
        catch (Exception exception) { ViewModel.Status = "Editor unavailable: " + exception.Message; }
    }
    private void UpdateBacklinks()
    {
        if (Backlinks is null) return;
        // Backlinks follow the selected tab's note; with no matching tab the list is cleared.
        if (Tabs.SelectedItem is TabViewItem { Tag: string id } && editors.TryGetValue(id, out var editor))
            Backlinks.ItemsSource = ViewModel.Backlinks(editor.Note).ToArray();
        else Backlinks.ItemsSource = null;
    }
    private async void BacklinkClicked(object sender, ItemClickEventArgs e) { if (e.ClickedItem is Note note) await OpenAsync(note); }
    private async void TabClosed(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        try
        {
        // The host is disposed before its entry is removed; if disposal throws, the tab and entry
        // stay in place.
        if (args.Tab.Tag is string id && editors.TryGetValue(id, out var editor)) { await editor.Host.DisposeAsync(); editors.Remove(id); }
        Tabs.TabItems.Remove(args.Tab); await SaveTabsAsync(); EmptyState.Visibility = Tabs.TabItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed; UpdateBacklinks();
        }
        catch (Exception exception) { ViewModel.Status = "Local save failed; export before closing: " + exception.Message; }
    }
    private void TabSelected(object sender, SelectionChangedEventArgs e)
    {
        // Selecting a tab from another workspace switches the picker, which triggers
        // WorkspaceChanged and reloads that workspace's catalogue.
        if (Tabs.SelectedItem is TabViewItem { Tag: string id } && editors.TryGetValue(id, out var editor) && ViewModel.Workspaces.FirstOrDefault(w => w.Id == editor.Host.WorkspaceId) is { } workspace && ViewModel.SelectedWorkspace?.Id != workspace.Id) WorkspacePicker.SelectedItem = workspace;
        UpdateBacklinks();
    }
}
