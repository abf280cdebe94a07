/*
 * Runs the main window's workspace and document menu commands: each gathers input through a
 * dialog, calls the api client, then reloads workspaces or refreshes the view. AddMenuCommand
 * wraps every action so a thrown exception becomes the status text rather than escaping the click
 * handler. Document commands act on the selected tab, whose string Tag is the document id and the
 * key into editors. The workspace and document actions do nothing while api is null.
 */
using System.Net.Http;
using System.Text.Json;
using CNote.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CNote.Windows;

public sealed partial class MainWindow : Window
{
    private void AddMenuCommand(MenuFlyout menu, string text, Func<Task> action)
    {
        MenuFlyoutItem item = new() { Text = text };
        item.Click += async (_, _) => { try { await action(); } catch (Exception error) { ViewModel.Status = error.Message; } };
        menu.Items.Add(item);
    }

    private async Task NewWorkspaceAsync()
    {
        if (api is null) return;
        string? name = await PromptAsync("New workspace", "Name", "");
        // A blank or whitespace name sends nothing; after the POST the workspace list is reloaded
        // so the new entry shows.
        if (!string.IsNullOrWhiteSpace(name)) { await api.RequestAsync<JsonElement>(HttpMethod.Post, "workspaces", new { name }); await LoadWorkspacesAsync(); }
    }
    private async Task ExportWorkspaceAsync()
    {
        if (api is not null && ViewModel.SelectedWorkspace is { } workspace)
        {
            // The whole archive is held in memory before it is saved, named from the workspace, so
            // "Notes" becomes "Notes.zip".
            byte[] archive = await api.DownloadAsync($"workspaces/{workspace.Id}/export");
            await CopyBytesAsync($"{workspace.Name}.zip", archive);
        }
    }
    private async Task RenameDocumentAsync()
    {
        // Returns when no tab is selected, its Tag isn't a string, or no open editor exists for
        // that id.
        if (api is null || Tabs.SelectedItem is not TabViewItem { Tag: string id } || !editors.TryGetValue(id, out var open)) return;
        string? path = await PromptAsync("Rename or move", "Document path", open.Note.Path);
        if (string.IsNullOrWhiteSpace(path)) return;
        await api.RequestAsync<JsonElement>(HttpMethod.Patch, $"documents/{id}", new { path });
        // The header takes only the last segment, so "projects/plan.md" shows "plan.md"; a failed
        // PATCH throws before this runs.
        open.Tab.Header = Path.GetFileName(path);
        await RefreshAsync();
    }
    private async Task DeleteDocumentAsync()
    {
        if (api is null || Tabs.SelectedItem is not TabViewItem { Tag: string id } || !editors.TryGetValue(id, out var open) || await ConfirmAsync($"Delete {open.Note.Title}?", "This removes the document from the shared workspace for everyone. Export a copy first if needed.") is false) return;
        await api.RequestAsync<JsonElement>(HttpMethod.Delete, $"documents/{id}");
        // Local teardown happens only after the server delete succeeds: the editor host is
        // disposed, then dropped from editors and the tab strip.
        await open.Host.DisposeAsync(); editors.Remove(id); Tabs.TabItems.Remove(open.Tab); await RefreshAsync();
    }
    private Task Share() => ShareFilesAsync(null);

    /// <summary>
    /// Setting args.Cancel keeps the dialog open with the parse message shown.
    /// </summary>
    private static void CheckServerAddress(TextBox server, TextBlock error, ContentDialogButtonClickEventArgs args) { try { ServerAddress.Parse(server.Text); } catch (Exception exception) { error.Text = exception.Message; args.Cancel = true; } }
    /// <summary>
    /// An empty search matches every command, and the first match is preselected so OK returns it;
    /// -1 leaves nothing selected.
    /// </summary>
    private static void FilterCommands(ListView list, string[] commands, TextBox search) { var matches = commands.Where(command => command.Contains(search.Text, StringComparison.OrdinalIgnoreCase)).ToArray(); list.ItemsSource = matches; list.SelectedIndex = matches.Length > 0 ? 0 : -1; }
    /// <summary>
    /// A searchable list of choices; null when dismissed or when nothing matches.
    /// </summary>
    private async Task<string?> PickAsync(string title, List<string> choices)
    {
        var search = new TextBox { PlaceholderText = "Search" };
        var list = new ListView { MinWidth = 440, MaxHeight = 360 };
        string[] commands = [.. choices];
        FilterCommands(list, commands, search);
        search.TextChanged += (_, _) => FilterCommands(list, commands, search);
        var panel = new StackPanel { Spacing = 12, Children = { search, list } };
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = title, Content = panel, PrimaryButtonText = "OK", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        // Cancel, or OK with no selection, yields null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? list.SelectedItem as string : null;
    }
    /// <summary>
    /// The typed email is trimmed and compared ignoring case; GetProperty throws if the account has
    /// no "email" property.
    /// </summary>
    private static bool MatchesEmail(JsonElement account, TextBox email) => string.Equals(account.GetProperty("email").GetString(), email.Text.Trim(), StringComparison.OrdinalIgnoreCase);
}
