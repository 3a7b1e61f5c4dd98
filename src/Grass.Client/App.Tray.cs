using Grass.Client.Views;

namespace Grass.Client;

/// <summary>The tray icon's menu and double-click, the user's way into Grass and out of it.</summary>
public partial class App
{
    private void Tray_OpenFolder(object sender, RoutedEventArgs e) => OpenSyncFolder();

    private void Tray_OpenSettings(object sender, RoutedEventArgs e) => SettingsWindow.ShowSingle();

    private void Tray_Exit(object sender, RoutedEventArgs e) => Shutdown();
}
