/*
 * Handles the window's note actions: following links from note content, creating notes and
 * whiteboards, managing workspace members, and a reusable single-field text prompt. Each action
 * builds its own ContentDialog on Root.XamlRoot and works through the shared api client and
 * ViewModel. Creating a note and following a wiki link both end in OpenAsync.
 */
using System.Net.Http;
using System.Text.Json;
using CNote.Core;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace CNote.Windows;

public sealed partial class MainWindow : Window
{
    private async Task OpenLinkAsync(string url)
    {
        // Wiki links are resolved only against the notes already loaded in ViewModel.Notes. Other
        // URLs are launched only if they are absolute and use https, http or mailto; anything else
        // is ignored without a status message.
        if (url.StartsWith("cnote-wiki:"))
        {
            // Skips the 11-character "cnote-wiki:" prefix, then unescapes; Resolve drops a trailing
            // ".md", so "Notes%2FA.md" resolves as "Notes/A".
            var target = Uri.UnescapeDataString(url[11..]);
            var note = NoteLinks.Resolve(ViewModel.Notes, target);
            // Passes null as the second argument, where NewAsync passes the selected workspace.
            if (note != null) await OpenAsync(note, null);
            else ViewModel.Status = $"Linked note missing or ambiguous: {target}";
        }
        else if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                 uri.Scheme is "https" or "http" or "mailto")
            await Launcher.LaunchUriAsync(uri);
    }

    private async Task NewAsync(string kind)
    {
        if (api is null || ViewModel.SelectedWorkspace is not { } workspace) { ViewModel.Status = "Connect to a server first"; return; }
        // Both checks run before any dialog appears, so a viewer is refused without being
        // prompted.
        if (workspace.Role == "viewer") { ViewModel.Status = "This workspace is read only"; return; }
        // A kind of "board" defaults to a .board.json path; any other kind defaults to a markdown
        // path. The path is sent exactly as typed, without trimming.
        var path = new TextBox { Header = "Path (folders are created automatically)", Text = kind == "board" ? "Ideas/New drawing.board.json" : "Notes/Untitled.md", MinWidth = 350 };
        var dialog = new ContentDialog { Title = kind == "board" ? "New whiteboard" : "New note", Content = path, PrimaryButtonText = "Create", CloseButtonText = "Cancel", XamlRoot = Root.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            var id = await api.CreateAsync(workspace.Id, path.Text, kind);
            // CreateAsync returns only an id, so the note is found by fetching the workspace's
            // notes again. If no note matches, the list is still refreshed but nothing opens.
            var note = (await api.NotesAsync(workspace.Id)).FirstOrDefault(n => n.Id == id);
            await RefreshAsync();
            if (note != null) await OpenAsync(note, workspace);
        }
        catch (Exception ex) { ViewModel.Status = ex.Message; }
    }

    private async Task MembersAsync()
    {
        if (api is null || ViewModel.SelectedWorkspace is not { } workspace) return;
        // Expects a JSON array whose items carry string "email", "role" and "id" properties.
        var members = await api.RequestAsync<JsonElement>(HttpMethod.Get, $"workspaces/{workspace.Id}/members");
        var stack = new StackPanel { Spacing = 10, MinWidth = 460 };
        foreach (var member in members.EnumerateArray())
        {
            stack.Children.Add(new TextBlock { Text = $"{member.GetProperty("email").GetString()} · {member.GetProperty("role").GetString()}" });
        }
        var email = new TextBox { Header = "Existing account email" };
        var role = new ComboBox { Header = "Role", ItemsSource = new[]{"viewer","editor","owner","remove"}, SelectedIndex = 0 };
        stack.Children.Add(email); stack.Children.Add(role);
        // An empty primary text hides the Apply button, so only owners can submit changes.
        var dialog = new ContentDialog { Title = "Workspace members", Content = stack, PrimaryButtonText = workspace.Role == "owner" ? "Apply" : "", CloseButtonText = "Close", XamlRoot = Root.XamlRoot };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // A trimmed, case-insensitive email match updates that member's role by id with PATCH.
            // No match invites the email with POST. "remove" is sent as a role value like the
            // others.
            var existing = members.EnumerateArray().FirstOrDefault(m => m.GetProperty("email").GetString()?.Equals(email.Text.Trim(), StringComparison.OrdinalIgnoreCase) == true);
            if (existing.ValueKind != JsonValueKind.Undefined) await api.RequestAsync<JsonElement>(HttpMethod.Patch, $"workspaces/{workspace.Id}/members/{existing.GetProperty("id").GetString()}", new { role = (string)role.SelectedItem! });
            else await api.RequestAsync<JsonElement>(HttpMethod.Post, $"workspaces/{workspace.Id}/members", new { email = email.Text.Trim(), role = (string)role.SelectedItem! });
            // Reopens the dialog with a fresh member list, so it repeats until the user closes it.
            await MembersAsync();
        }
    }

    private async Task<string?> TextPromptAsync(string label, string value, string title)
    {
        var box = new TextBox { Header = label, Text = value, MinWidth = 400 };
        var dialog = new ContentDialog { Title = title, Content = box, PrimaryButtonText = "Save", CloseButtonText = "Cancel", XamlRoot = Root.XamlRoot };
        // Returns the trimmed text on Save, which may be empty, and null on Cancel.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }
}
