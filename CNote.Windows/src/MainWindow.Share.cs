/*
 * Shares either files picked from disk or the given notes with the selected workspace as
 * attachments, and can then push them to a Git repository. Before any dialog, it stops if there is
 * no API client, no selected workspace, a viewer role or nothing to send. It fills a repository
 * chooser from the workspace's repository list and waits for the user to confirm. It then reads
 * every file into memory, uploads each item under a new id, and posts the collected ids to the
 * chosen repository's push endpoint if one was picked.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CNote.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;

namespace CNote.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A null argument opens the file picker; a non-null array uploads those notes' bodies instead,
    /// and no picker is shown.
    /// </summary>
    async Task ShareFilesAsync(Note[]? selectedNotes = null)
    {
        if (api == null) return;
        var workspace = ViewModel.SelectedWorkspace;
        if (workspace == null || workspace.Role == "viewer") return;
        IReadOnlyList<global::Windows.Storage.StorageFile> files;
        if (selectedNotes == null)
        {
            var picker = new global::Windows.Storage.Pickers.FileOpenPicker();
            // A desktop WinUI picker must be tied to a window handle before it can be shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add("*");
            files = await picker.PickMultipleFilesAsync();
        }
        else files = Array.Empty<global::Windows.Storage.StorageFile>();
        // Stops when the picker was cancelled with no files or an empty note array was passed.
        if (files.Count == 0 && (selectedNotes == null || selectedNotes.Length == 0)) return;
        var repos = await api.RequestAsync<JsonElement>(HttpMethod.Get,
            $"workspaces/{workspace.Id}/repositories");
        var target = new ComboBox { Header = "Push to repository (optional)", MinWidth = 420 };
        // The empty Tag marks the workspace-only choice, which the check before the push treats as
        // "no repository".
        target.Items.Add(new ComboBoxItem { Content = "Share with workspace only", Tag = "" });
        foreach (var r in repos.EnumerateArray())
            target.Items.Add(new ComboBoxItem { Content = r.GetProperty("name").GetString(), Tag = r.GetProperty("id").GetString() });
        target.SelectedIndex = 0;
        var message = new TextBox { Header = "Commit message", Text = "Add files from c-note" };
        var branch = new TextBox { Header = "Branch", Text = "main" };
        var panel = new StackPanel
        {
            Spacing = 10,
            MinWidth = 500,
            Children = {
                new TextBlock { Text = $"{selectedNotes?.Length ?? files.Count} file(s) selected. Workspace members will be able to download them." },
                target, branch, message
            }
        };
        var dialog = new ContentDialog { Title = "Share files or push to Git", Content = panel, PrimaryButtonText = "Send files", CloseButtonText = "Cancel", XamlRoot = Root.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var packaged = new List<object>();
        var uploads = new List<(string Name, byte[] Data)>();
        foreach (var file in files)
        {
            var props = await file.GetBasicPropertiesAsync();
            // The limit is 20 × 1024 × 1024 = 20,971,520 bytes; the read loop runs before any
            // upload, so one oversized file stops the whole share with nothing sent.
            if (props.Size > 20 * 1024 * 1024)
                throw new IOException("Attachments must be 20 MiB or smaller.");
            var buffer = await global::Windows.Storage.FileIO.ReadBufferAsync(file);
            using var reader = global::Windows.Storage.Streams.DataReader.FromBuffer(buffer);
            var data = new byte[buffer.Length];
            reader.ReadBytes(data);
            uploads.Add((file.Name, data));
        }
        if (selectedNotes != null)
            foreach (var note in selectedNotes)
                uploads.Add((note.Path.Split('/').Last(),
                    System.Text.Encoding.UTF8.GetBytes(note.Body ?? "")));
        foreach (var upload in uploads)
        {
            // Each upload gets a new GUID, so items with the same name are stored as separate
            // attachments.
            var attachmentId = Guid.NewGuid().ToString();
            await api.UploadAsync(
                $"workspaces/{Uri.EscapeDataString(workspace.Id)}/attachments/{attachmentId}?name={Uri.EscapeDataString(upload.Name)}",
                upload.Data);
            // These entries are serialized as attachmentId and fileName in the push request body.
            packaged.Add(new { attachmentId, fileName = upload.Name });
        }
        if (target.SelectedItem is ComboBoxItem selected &&
            selected.Tag is string repositoryId && !string.IsNullOrEmpty(repositoryId))
        {
            // Runs only after every upload has succeeded, and refers to the files by their
            // attachment ids rather than sending their bytes again.
            await api.RequestAsync<JsonElement>(HttpMethod.Post, $"repositories/{repositoryId}/push",
                new { files = packaged, branch = branch.Text.Trim(), message = message.Text.Trim() });
            ViewModel.Status = $"Shared and pushed {uploads.Count} file(s) to {branch.Text.Trim()}";
        }
        else ViewModel.Status = $"Shared {uploads.Count} file(s) with the workspace";
    }
}
