using System.Windows.Controls;
using Grass.Client.Views.Pages;

namespace Grass.Client.Views;

/// <summary>
/// The Settings window: the six pages in a Frame, so that a page can navigate on (Peers to a
/// peer's details) and back. One window at a time.
/// </summary>
public partial class SettingsWindow : Window
{
    private static SettingsWindow? _open;

    public SettingsWindow()
    {
        InitializeComponent();
        Sections.SelectedIndex = 0;
    }

    /// <summary>Opens the window, or brings the open one forward.</summary>
    public static void ShowSingle()
    {
        if (_open == null)
        {
            _open = new SettingsWindow();
            _open.Closed += (_, _) => _open = null;
        }
        _open.Show();
        _open.Activate();
    }

    private void Sections_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Page page = (Sections.SelectedItem as ListBoxItem)?.Tag switch
        {
            "Peers" => new PeersPage(),
            "Sharing" => new SharingPage(),
            "Storage" => new StoragePage(),
            "Payments" => new PaymentsPage(),
            "Account" => new AccountPage(),
            _ => new SyncStatusPage(),
        };
        PageFrame.Navigate(page);
    }
}
