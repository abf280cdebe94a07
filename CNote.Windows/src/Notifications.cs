/*
 * Wraps Windows App SDK app notifications: one method registers the process, the other shows an
 * "export complete" toast with the given name. Both catch any exception and write it to debug
 * output, so callers never see a failure.
 */
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace CNote.Windows;

public static class Notifications
{
    public static void Register()
    {
        try { AppNotificationManager.Default.Register(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
    }

    public static void Exported(string name)
    {
        try
        {
            var notification = new AppNotificationBuilder()
                .AddText("c-note · Export complete")
                .AddText(name)
                .BuildNotification();
            AppNotificationManager.Default.Show(notification);
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
    }
}
