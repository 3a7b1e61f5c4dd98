/*
 * Fills the account page on load with the peer ID and the signed-in email from AppServices, and
 * shows the logout button. Logging out asks for confirmation, calls Auth.Logout, then shuts down
 * the whole application.
 */
using System.Windows;
using System.Windows.Controls;
using Grass.Client.Views;

namespace Grass.Client.Views.Pages;

public partial class AccountPage : Page
{
    public AccountPage()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var identity = AppServices.Identity;
        // With no identity, the text keeps the content and font style it has from XAML.
        if (identity is not null)
        {
            PeerIdText.Text = identity.PeerId;
            PeerIdText.FontStyle = FontStyles.Normal;
        }

        if (AppServices.IsAuthenticated)
        {
            EmailText.Text = AppServices.UserEmail;
            EmailText.FontStyle = FontStyles.Normal;
            // The logout button only becomes visible when authenticated.
            LogoutBtn.Visibility = Visibility.Visible;
        }
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (GrassDialog.Confirm("Are you sure you want to log out?", "Grass"))
        {
            AppServices.Auth.Logout();
            GrassDialog.Show("You have been logged out. Restart Grass to sign in again.", "Grass");
            System.Windows.Application.Current.Shutdown();
        }
    }
}
