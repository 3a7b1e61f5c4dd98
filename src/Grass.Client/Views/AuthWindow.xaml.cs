/*
 * Signs a user in through two server steps: a password login, then an emailed code whose
 * verification returns the session token. Registration and password reset are side paths that
 * never produce a session. Each button handler wraps its step in RunAsync, which disables the
 * window while it runs and shows any error text the step returns. Show switches between the three
 * panels, leaving only one of them visible.
 */
using System.Windows.Controls;
using Grass.Client.Services;

namespace Grass.Client.Views;

/// <summary>
/// Signs in with email and password, then the code the server emails; or creates an account. The
/// window closes with DialogResult true only once AuthService holds the session.
/// </summary>
public partial class AuthWindow : Window
{
    private readonly ApiClient _api;
    private readonly AuthService _auth;

    public AuthWindow(ApiClient api, AuthService auth)
    {
        _api = api;
        _auth = auth;
        InitializeComponent();
    }

    /// <summary>
    /// A successful login grants no session by itself; it only leads to the code request, and the
    /// code panel appears only after both calls succeed.
    /// </summary>
    private async void SignIn_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var login = await _api.LoginAsync(EmailBox.Text.Trim(), PasswordBox.Password);
        if (!login.Success) return login.ErrorMessage;
        var code = await _api.RequestCodeAsync(EmailBox.Text.Trim());
        if (!code.Success) return code.ErrorMessage;
        Show(CodePanel, $"A sign-in code was sent to {EmailBox.Text.Trim()}.");
        return null;
    });

    private async void Verify_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var result = await _api.VerifyCodeAsync(EmailBox.Text.Trim(), CodeBox.Text.Trim());
        // A success that carries no token counts as a failure, and the fixed text stands in when
        // the server sends no message.
        if (!result.Success || result.Data?.Token is not { } token) return result.ErrorMessage ?? "Sign-in failed";
        var session = result.Data;
        // AuthService must hold the session before DialogResult is set, because setting
        // DialogResult closes a window shown as a dialog.
        _auth.SetAuth(token, session.UserId, session.Email, session.FirstName, session.LastName, session.RetentionDays);
        DialogResult = true;
        return null;
    });

    private async void Register_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var result = await _api.RegisterAsync(RegisterEmailBox.Text.Trim(), RegisterPasswordBox.Password,
            FirstNameBox.Text.Trim(), LastNameBox.Text.Trim());
        if (!result.Success) return result.ErrorMessage;
        // Copies the new address into the sign-in box, so the user can sign in without typing it
        // again.
        EmailBox.Text = RegisterEmailBox.Text.Trim();
        Show(SignInPanel, "Account created. Sign in with it.");
        return null;
    });

    private async void Forgot_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var result = await _api.ForgotPasswordAsync(EmailBox.Text.Trim());
        if (!result.Success) return result.ErrorMessage;
        // The same text is shown for every successful call, whether or not the address has an
        // account.
        StatusText.Text = "If that address has an account, a reset message is on its way.";
        return null;
    });

    private void ShowRegister_Click(object sender, RoutedEventArgs e) => Show(RegisterPanel, "");

    private void ShowSignIn_Click(object sender, RoutedEventArgs e) => Show(SignInPanel, "");

    private void Show(Panel panel, string status)
    {
        foreach (var p in new Panel[] { SignInPanel, CodePanel, RegisterPanel })
            p.Visibility = p == panel ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = status;
    }

    /// <summary>Runs one server step with the window disabled; the server's error message is shown.</summary>
    private async Task RunAsync(Func<Task<string?>> step)
    {
        // Disabling the whole window blocks a second click while a step is awaited, and finally
        // turns it back on even when the step throws.
        IsEnabled = false;
        try
        {
            var error = await step();
            // A null return means the step succeeded or has already set its own status text.
            if (error != null) StatusText.Text = error;
        }
        catch (Exception ex) { StatusText.Text = $"Cannot reach the Grass server: {ex.Message}"; }
        finally { IsEnabled = true; }
    }
}
