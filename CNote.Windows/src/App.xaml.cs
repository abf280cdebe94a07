using Microsoft.UI.Xaml;

namespace CNote.Windows;

public partial class App : Application
{
    public App() => InitializeComponent();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Notifications.Register();
        OpenWindow();
    }

    /// <summary>
    /// Opens another main window; each restores the saved account and its tabs on its own.
    /// </summary>
    public void OpenWindow() => new MainWindow().Activate();
}
