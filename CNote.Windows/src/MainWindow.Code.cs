/*
 * Runs the workspace's code-repository dialog and handles messages from the note editor.
 * ManageReposAsync lists the selected workspace's repositories and shows one dialog for choosing a
 * repository and an action. It then calls the server endpoint for that action, or opens
 * BrowseRepositoryAsync for the chosen repository. HandleMessageAsync switches on each editor
 * message's "type", resolves code through GitResolver and posts "response" messages carrying the
 * incoming requestId back through the EditorHost. ExportAsync writes editor text to a file the
 * user picks.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using CNote.Core;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace CNote.Windows;

public sealed partial class MainWindow
{
    private async Task ManageReposAsync()
    {
        // Without a connected client or a selected workspace the method does nothing.
        if (api is null || ViewModel.SelectedWorkspace is not { } workspace) return;
        var repos = await api.RequestAsync<JsonElement>(HttpMethod.Get, $"workspaces/{workspace.Id}/repositories");
        var panel = new StackPanel { Spacing = 10, MinWidth = 500 };
        var list = new ComboBox { Header = "Repository", HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
        foreach (var repo in repos.EnumerateArray())
            list.Items.Add(new ComboBoxItem { Content = repo.GetProperty("name").GetString(), Tag = repo.Clone() });
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        panel.Children.Add(list);
        var action = new ComboBox { Header = "Action" };
        // Only role "owner" gets the actions that change server state; everyone else can only
        // browse.
        action.ItemsSource = workspace.Role == "owner"
            ? new[] { "Browse files", "Fetch latest", "Register repository", "Reuse connection", "Unlink repository" }
            : new[] { "Browse files" };
        action.SelectedIndex = 0;
        panel.Children.Add(action);
        // The name and SSH boxes are always shown, but only "Register repository" reads them.
        var name = new TextBox { Header = "New repository name" };
        var ssh = new TextBox { Header = "SSH remote (server connects using its own account)" };
        panel.Children.Add(name);
        panel.Children.Add(ssh);
        var dialog = new ContentDialog { Title = "Code repositories", Content = panel,
            PrimaryButtonText = "Continue", CloseButtonText = "Close", XamlRoot = Root.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var choice = (string?)action.SelectedItem;
        // Register and Reuse do not use the repository list, so they run before the selection
        // check and still work when the list is empty.
        if (choice == "Register repository")
        {
            await api.RequestAsync<JsonElement>(HttpMethod.Post, $"workspaces/{workspace.Id}/repositories",
                new { name = name.Text, remote_url = ssh.Text });
            await RepositoriesAsync();
            return;
        }
        else if (choice == "Reuse connection")
        {
            // Each item's Tag is the repository's id string, which becomes the last path segment
            // of the PUT that links it to this workspace.
            var available = await api.RequestAsync<JsonElement>(HttpMethod.Get, "repositories");
            var existing = new ComboBox { MinWidth = 400 };
            foreach (var repo in available.EnumerateArray())
                existing.Items.Add(new ComboBoxItem { Content = repo.GetProperty("name").GetString(), Tag = repo.GetProperty("id").GetString() });
            var reuse = new ContentDialog { Title = "Reuse repository connection", Content = existing,
                PrimaryButtonText = "Link", CloseButtonText = "Cancel", XamlRoot = Root.XamlRoot };
            // Pressing Cancel, or pressing Link with nothing selected, links nothing.
            if (await reuse.ShowAsync() == ContentDialogResult.Primary && existing.SelectedItem is ComboBoxItem item)
                await api.RequestAsync<JsonElement>(HttpMethod.Put, $"workspaces/{workspace.Id}/repositories/{item.Tag}");
            return;
        }
        var selected = list.SelectedItem as ComboBoxItem;
        // An empty list leaves no selection, so Fetch, Unlink and Browse end here without a
        // request.
        if (selected?.Tag is not JsonElement chosen) return;
        var id = chosen.GetProperty("id").GetString()!;
        if (choice == "Fetch latest")
        {
            await api.RequestAsync<JsonElement>(HttpMethod.Post, $"repositories/{id}/fetch");
            ViewModel.Status = "Repository fetched by server";
        }
        else if (choice == "Unlink repository")
        {
            // The DELETE is sent only when ConfirmAsync returns true.
            if (await ConfirmAsync("Unlink repository?", "Existing source references will stop resolving in this workspace. The remote repository is preserved."))
                await api.RequestAsync<JsonElement>(HttpMethod.Delete, $"workspaces/{workspace.Id}/repositories/{id}");
        }
        else await BrowseRepositoryAsync(id);
    }

    /// <summary>
    /// The editor messages that EditorHost hands on (see DESIGN.md). A failure answers the
    /// message's requestId with its error, else shows in the status: this runs in an async
    /// lambda, so nothing may escape it.
    /// </summary>
    private async Task HandleMessageAsync(Note note, EditorHost host, JsonElement message)
    {
        // The requestId is read before the try so that the catch can answer it; a message without
        // one gets no reply, and its errors go to the status text.
        string? request = message.TryGetProperty("requestId", out var requestId) ? requestId.GetString() : null;
        try
        {
            // A missing or non-string property throws inside the try, so it becomes an error reply
            // or a status message.
            string Text(string name) => message.GetProperty(name).GetString()!;
            // Message types not listed here are ignored.
            switch (Text("type"))
            {
                case "link": await OpenLinkAsync(Text("url")); break;
                case "export": await ExportAsync(Text("text"), Text("name")); break;
                // Stores the editor's current text under the note id, then rebuilds the tree and
                // backlinks from it.
                case "body": ViewModel.LiveBodies[note.Id] = Text("text"); BuildTree(); UpdateBacklinks(); break;
                case "code":
                    // The directive is built straight from the message fields, with an empty first
                    // argument, instead of being parsed from markdown.
                    var snippet = await GitResolver.ResolveAsync(Online(), host.WorkspaceId, new GitDirective("", Text("path"), message.GetProperty("start").GetInt32(), message.GetProperty("stop").GetInt32(), Text("repositoryId"), Text("commit")));
                    host.Post(new { type = "response", requestId = request, value = new { content = snippet.Content, language = snippet.Language } });
                    break;
                case "directives":
                    var resolved = new List<object>();
                    // Directives are resolved one by one in parse order, so a single failure drops
                    // the whole reply and the catch answers with that error.
                    foreach (var directive in GitDirectives.Parse(Text("markdown")))
                    {
                        var code = await GitResolver.ResolveAsync(Online(), host.WorkspaceId, directive);
                        resolved.Add(new { file = directive.File, start = directive.Start, stop = directive.Stop, content = code.Content, language = code.Language });
                    }
                    host.Post(new { type = "response", requestId = request, value = resolved });
                    break;
                case "insertCode":
                    var repositories = (await Online().RequestAsync<JsonElement>(HttpMethod.Get, $"workspaces/{Uri.EscapeDataString(host.WorkspaceId)}/repositories")).EnumerateArray().ToArray();
                    var names = repositories.Select(r => r.GetProperty("name").GetString()!).ToList();
                    // IndexOf returns the first match, so if two repositories share a name,
                    // picking it inserts from the earlier one.
                    if (await PickAsync("Insert code from", names) is { } choice) await InsertCodeAsync(repositories[names.IndexOf(choice)].GetProperty("id").GetString()!);
                    break;
                case "download": await ExportFileAsync($"workspaces/{Uri.EscapeDataString(host.WorkspaceId)}/attachments/{Uri.EscapeDataString(Text("id"))}", Text("name")); break;
            }
        }
        catch (Exception error)
        {
            if (request is not null) host.Post(new { type = "response", requestId = request, error = error.Message });
            else ViewModel.Status = error.Message;
        }
        // Calling Online while disconnected throws, and the catch turns that into an error reply
        // or status.
        ApiClient Online() => api ?? throw new InvalidOperationException("Connect to a server first");
    }

    private async Task ExportAsync(string text, string name)
    {
        var picker = new global::Windows.Storage.Pickers.FileSavePicker
        {
            // For example, "notes.md" suggests "notes" and offers ".md" as the only file type.
            SuggestedFileName = Path.GetFileNameWithoutExtension(name)
        };
        picker.FileTypeChoices.Add("Document", new[] { Path.GetExtension(name) });
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled the picker; nothing is written.
        if (file is null) return;
        await global::Windows.Storage.FileIO.WriteTextAsync(file, text);
        ViewModel.Status = $"Exported {file.Name}";
        Notifications.Exported(file.Name);
    }
}
