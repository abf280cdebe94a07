/*
 * Saves attachment bytes to a file the user picks, and runs the server settings dialog for
 * connecting or signing out. The dialog checks the address before it may close. Continue discovers
 * the server and signs in, and only then disposes open editor tabs, swaps in the new client,
 * profile and cache partition, and reloads workspaces. Sign out attempts a server logout, then
 * clears local account state and the UI whether or not it succeeded.
 */
using System.Text.Json;

using CNote.Core;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

using Windows.Storage.Pickers;

using WinRT.Interop;

namespace CNote.Windows;

public sealed partial class MainWindow : Window
{
    async Task CopyDataUriAsync(string uri,string name)
    {
        // Only octet-stream base64 data URIs are saved; any other URI returns quietly without
        // showing a picker.
        if (!uri.StartsWith("data:application/octet-stream;base64,")) return;
        // The payload is everything after the first comma. Decoded data over 131072 bytes throws
        // before any picker appears, and malformed base64 makes Convert.FromBase64String throw.
        var bytes =Convert.FromBase64String(uri[(uri.IndexOf(',')+1)..]); if(bytes.Length>131072)throw new InvalidDataException("Attachment exceeds limit");
        // Path.GetFileName drops any directory part, so only a bare file name is suggested.
        var picker = new FileSavePicker { SuggestedFileName = Path.GetFileName(name) };
        picker.FileTypeChoices.Add("Attachment",new List<string>{".bin"});
        // A desktop picker must be bound to this window's handle before it is shown. A null file
        // means the user cancelled, so nothing is written.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this)); var file=await picker.PickSaveFileAsync();
        if (file != null) await global::Windows.Storage.FileIO.WriteBytesAsync(file, bytes);
    }

    async Task CopyBytesAsync(string name,byte[] bytes)
    {
        var picker = new FileSavePicker { SuggestedFileName = Path.GetFileName(name) };
        // The name's own extension becomes the only offered type, so "a.txt" offers .txt and "a"
        // falls back to .bin.
        picker.FileTypeChoices.Add("File",new List<string>{string.IsNullOrEmpty(Path.GetExtension(name))?".bin":Path.GetExtension(name)});
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this)); var file=await picker.PickSaveFileAsync();
        if (file != null) await global::Windows.Storage.FileIO.WriteBytesAsync(file, bytes);
    }

    async void SettingsClicked(object sender,RoutedEventArgs e)
    {
        var panel = new StackPanel { Spacing=12, MinWidth=370 };
        var serverBox = new TextBox { Header="Server URL", Text=ViewModel.ServerUrl, PlaceholderText="https://notes.example.com" };
        var error = new TextBlock { TextWrapping=TextWrapping.Wrap };
        panel.Children.Add(serverBox);
        panel.Children.Add(new TextBlock { Text="Continue to your server to sign in, including SSO.", TextWrapping=TextWrapping.Wrap });panel.Children.Add(error);
        var dialog = new ContentDialog
        {
            Title="Your c-note server", Content=panel, PrimaryButtonText="Continue",
            SecondaryButtonText=profile==null?"":"Sign out", CloseButtonText="Cancel",
            XamlRoot=Root.XamlRoot, DefaultButton=ContentDialogButton.Primary
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (args.Cancel || !Uri.TryCreate(serverBox.Text.Trim(), UriKind.Absolute, out var serverUri) ||
                (serverUri.Scheme != Uri.UriSchemeHttp && serverUri.Scheme != Uri.UriSchemeHttps ||
                 !string.IsNullOrEmpty(serverUri.UserInfo))) { args.Cancel=true; error.Text="Enter a valid http:// or https:// server address."; }
        };
        var result=await dialog.ShowAsync();
        if(result==ContentDialogResult.Primary)
        {
            ApiClient? candidate = null;
            try
            {
                candidate=new ApiClient(ServerAddress.Parse(serverBox.Text),handler:null);
                await candidate.DiscoverAsync();
                var signedIn = await ServerSignIn.ShowAsync(Root.XamlRoot,candidate);
                // If sign-in is cancelled, only the candidate is disposed and the current session
                // stays as it was.
                if (signedIn==null) { candidate.Dispose(); candidate=null; return; }
                foreach(var tab in editors.Values)await tab.Host.DisposeAsync(); editors.Clear();Tabs.TabItems.Clear();ViewModel.LiveBodies.Clear();
                // The candidate is cleared after the handover so the catch cannot dispose the
                // client that is now active.
                api?.Dispose(); api = candidate; candidate=null; (token,var user)=signedIn.Value;api.Token=token;
                profile = new AccountProfile(api.Server.AbsoluteUri, user.Id, user.Name);
                partition=LocalCache.Partition(api.Server,profile.UserId);AccountStore.Save(profile, token);
                ViewModel.ServerUrl = profile.Server; ViewModel.AccountName = profile.Name;
                await LoadWorkspacesAsync();
            }
            catch(Exception ex){ candidate?.Dispose(); ViewModel.Status = ex.Message; }
        }
        if(result==ContentDialogResult.Secondary&&profile!=null)
        {
            // A failed server logout still continues into the local sign-out below, and its notice stays.
            var signedOut="Signed out · cached files remain on this Windows account";
            // A failed server logout only changes the notice shown.
            try { if(api!=null)await api.LogoutAsync(); } catch { signedOut="Signed out locally. Server session expires automatically."; }
            foreach(var tab in editors.Values)await tab.Host.DisposeAsync(); editors.Clear();Tabs.TabItems.Clear();AccountStore.Forget(profile);api?.Dispose();api=null;token=null;profile=null;partition=null;ViewModel.Workspaces.Clear();ViewModel.Notes.Clear();ViewModel.LiveBodies.Clear();Files.RootNodes.Clear();Backlinks.ItemsSource=null;EmptyState.Visibility=Visibility.Visible;ViewModel.AccountName="Not connected";ViewModel.Status=signedOut;
        }
    }
}
