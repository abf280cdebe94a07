/*
 * Runs a server's browser sign-in inside a dialog and returns the session token with its user, or
 * null if the dialog is closed first. It reads an optional HTTPS identity origin from the server's
 * auth config and hosts a locked-down WebView2 that may reach only that origin and the server.
 * CheckAsync runs after every completed navigation and on a 500 ms timer, and looks for a
 * well-formed session cookie. When such a cookie is found and the account lookup accepts it, the
 * dialog is hidden and ShowAsync returns. The finally block stops polling, closes the view and
 * deletes its data folder.
 */
using System.Text.Json;
using CNote.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace CNote.Windows;

// A server's sign-in page, shown in an embedded engine: once the server has
// set its session cookie on its own origin, the cookie is checked against the
// account and returned as the app token.
public static class ServerSignIn
{
    public static async Task<(string Token, User User)?> ShowAsync(XamlRoot root, ApiClient api)
    {
        var config = await api.RequestAsync<JsonElement>(HttpMethod.Get, "auth/config");
        Uri? identity = null;
        // The identity origin is used only if it parses as an absolute https URI; otherwise only
        // the server's own origin is allowed.
        if (config.TryGetProperty("identity_origin", out var origin) && Uri.TryCreate(origin.GetString(), UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps)
            identity = parsed;
        // Width is the root width minus 96, kept between 280 and 760: 500 gives 404, 300 gives
        // 280. Height is the root height minus 220, clamped to 240–560: 700 gives 480.
        var web = new Microsoft.UI.Xaml.Controls.WebView2
        {
            Width = Math.Max(280, Math.Min(760, root.Size.Width - 96)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = Math.Clamp(root.Size.Height - 220, 240, 560),
        };
        var status = new TextBlock { Text = "Sign in on your server", TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(status);
        panel.Children.Add(web);
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            MaxWidth = 900,
            Width = Math.Min(820, root.Size.Width - 48),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Title = $"Sign in · {api.Server.Host}",
            Content = panel,
            CloseButtonText = "Cancel",
        };
        // Raises the theme's dialog width cap to match MaxWidth so the Width set above can take
        // effect.
        dialog.Resources["ContentDialogMaxWidth"] = 900d;
        string? token = null;
        User? signedIn = null;
        // Stops timer ticks and navigation events from starting overlapping cookie checks.
        var checking = false;

        // Keep WebView2 data in a fresh folder under the account root, deleted
        // when the dialog closes; password saving, autofill and permissions are off.
        var data = System.IO.Path.Combine(AccountStore.Root, "SignIn", Guid.NewGuid().ToString());
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Not awaited here; this task ends when the dialog closes, either through Cancel or
        // through Hide in CheckAsync.
        var shown = dialog.ShowAsync();
        try
        {
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, data, null);
            await web.EnsureCoreWebView2Async(environment);
            var core = web.CoreWebView2!;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            // Denies every permission request the page makes.
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;

            // Navigation is limited to the server and its identity provider;
            // new windows open in place, and the session is read only while
            // the server's own page is shown.
            bool Permitted(Uri uri) => Origin(uri) == Origin(api.Server)
                || identity != null && Origin(uri) == Origin(identity);
            core.NavigationStarting += (_, e) =>
            {
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && Permitted(uri)) return;
                e.Cancel = true;
                status.Text = "The server has not authorized this sign-in destination.";
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Suppresses the popup; an allowed target opens in this view and any other target
                // is dropped.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && Permitted(uri)) core.Navigate(e.Uri);
            };
            core.NavigationCompleted += async (_, _) => await CheckAsync();
            timer.Tick += async (_, _) => await CheckAsync();
            timer.Start();
            core.Navigate(new Uri(api.Server, "signin").AbsoluteUri);
            await shown;
        }
        finally
        {
            timer.Stop();
            web.Close();
            // Failing to delete the folder does not fail the sign-in.
            try { Directory.Delete(data, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // Both values are set together in CheckAsync, so a non-null user means the token is
        // present too.
        return signedIn is { } signed ? (token!, signed) : null;

        async Task CheckAsync()
        {
            if (checking || !Uri.TryCreate(web.CoreWebView2!.Source, UriKind.Absolute, out var source)) return;
            var origin = Origin(source);
            if (origin != Origin(api.Server)) return;
            checking = true;
            try
            {
                // A cookie is accepted only if it is host-only for the server host, has path "/",
                // is HttpOnly, is Secure on an https server, and has exactly 64 lowercase hex
                // characters.
                foreach (var cookie in await web.CoreWebView2!.CookieManager.GetCookiesAsync(api.Server.AbsoluteUri))
                    if (cookie.Name == "cp_session"
                        && string.Equals(cookie.Domain, api.Server.Host, StringComparison.OrdinalIgnoreCase)
                        && cookie.Path == "/" && cookie.IsHttpOnly
                        && (api.Server.Scheme != Uri.UriSchemeHttps || cookie.IsSecure)
                        && System.Text.RegularExpressions.Regex.IsMatch(cookie.Value, "^[0-9a-f]{64}$"))
                    {
                        // A separate client checks the token, so api's token is left unchanged; if
                        // MeAsync throws, the message is shown and polling continues.
                        using var client = new ApiClient(api.Server);
                        client.Token = cookie.Value;
                        signedIn = await client.MeAsync();
                        token = cookie.Value;
                        dialog.Hide();
                        break;
                    }
            }
            catch (Exception error) { status.Text = error.Message; }
            finally { checking = false; }
        }
    }
    internal static string Origin(Uri uri) => uri.GetLeftPart(UriPartial.Authority);
}
