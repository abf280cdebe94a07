/*
 * Restores the saved account at startup by loading its profile and token, building the client and
 * the per-account cache partition, and then checking the server before loading workspaces. If the
 * protocol is unsupported or the account identity differs, the client and token are dropped. An
 * auth rejection or any other failure opens the cached workspace offline instead.
 */
using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using CNote.Core;

namespace CNote.Windows;

public sealed partial class MainWindow : Window
{
    private async Task TryRestoreSessionAsync()
    {
        profile = AccountStore.Load();
        // The token is assigned inside the condition, so a profile with no stored token stops here
        // with no client.
        if (profile is null || (token = AccountStore.Token(profile)) is null) return;
        api = new ApiClient(ServerAddress.Parse(profile.Server)) { Token = token };
        // The cache partition is keyed by server and user id, which is why the identity check
        // below matters.
        partition = LocalCache.Partition(api.Server, profile.UserId);
        ViewModel.AccountName = profile.Name;
        ViewModel.ServerUrl = profile.Server;
        try
        {
            await api.DiscoverAsync();
            // A valid token for a different user must not open this profile's cache. The resulting
            // exception drops the client and token, as an unsupported protocol does.
            if ((await api.MeAsync()).Id != profile.UserId)
                throw new InvalidDataException("Account identity changed");
            await LoadWorkspacesAsync();
        }
        catch (Exception reason) when (reason is NotSupportedException or InvalidDataException)
        {
            api.Dispose();
            api = null;
            token = null;
            ViewModel.Status = reason.Message;
        }
        catch (ApiException reason) when (reason.Status is 401 or 403)
        {
            // The client and token are kept here; only the cached workspace is opened.
            ViewModel.Status = "Session expired · sign in to reconnect";
            await LoadOfflineAsync();
        }
        catch (Exception)
        {
            ViewModel.Status = "Offline · opening cached workspace";
            await LoadOfflineAsync();
        }
    }
}
