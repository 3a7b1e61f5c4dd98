using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Grass.Client.Services;
using Grass.Data;
using Grass.Shared.DTOs;

namespace Grass.Client.Views.Pages;

public partial class SharingPage : Page
{
    private class ShareViewModel
    {
        public required string ShareId { get; init; }
        public required string FolderPath { get; init; }
        public required string Direction { get; init; }
        public required string OtherEmail { get; init; }
        public Visibility RevokeVisibility { get; init; }
    }

    private class ContactItem
    {
        public required string DisplayText { get; init; }
        public required string Email { get; init; }
    }

    public SharingPage()
    {
        InitializeComponent();
        // Loaded fires each time the page is shown, so the lists reload on every visit.
        Loaded += async (_, _) => await LoadSharesAsync();
    }

    private async Task LoadSharesAsync()
    {
        var userId = AppServices.UserId;

        var sharesResult = await AppServices.Api.ListSharesAsync();
        var pendingResult = await AppServices.Api.ListPendingSharesAsync();

        // Load contacts for the dropdown
        var contactsResult = await AppServices.Api.ListContactsAsync();
        // On failure the dropdown keeps its previous contacts.
        if (contactsResult.Success && contactsResult.Data != null)
        {
            ShareEmailInput.ItemsSource = contactsResult.Data
                .Select(c => new ContactItem
                {
                    DisplayText = $"{c.FirstName} {c.LastName} ({c.Email})".Trim(),
                    Email = c.Email
                })
                .ToList();
        }

        // Active shares (accepted ones from the general list)
        var activeShares = (sharesResult.Data ?? [])
            .Where(s => s.Status == "accepted")
            .Select(s => new ShareViewModel
            {
                ShareId = s.ShareId,
                FolderPath = s.FolderPath,
                Direction = s.SharedByUserId == userId ? "Shared with:" : "Shared by:",
                OtherEmail = s.SharedByUserId == userId ? s.SharedWithEmail ?? "" : s.SharedByEmail ?? "",
                RevokeVisibility = s.SharedByUserId == userId ? Visibility.Visible : Visibility.Collapsed
            })
            .ToList();
        if (activeShares.Count > 0)
        {
            ActiveList.ItemsSource = activeShares;
            ActiveCountBadge.Visibility = Visibility.Visible;
            ActiveCountText.Text = activeShares.Count.ToString();
            NoActiveText.Visibility = Visibility.Collapsed;
        }
        else
        {
            ActiveList.ItemsSource = null;
            ActiveCountBadge.Visibility = Visibility.Collapsed;
            NoActiveText.Visibility = Visibility.Visible;
        }

        // Incoming pending invites (action to you)
        var pending = pendingResult.Data ?? [];
        if (pending.Count > 0)
        {
            PendingList.ItemsSource = pending;
            PendingCountBadge.Visibility = Visibility.Visible;
            PendingCountText.Text = pending.Count.ToString();
            NoPendingText.Visibility = Visibility.Collapsed;
        }
        else
        {
            PendingList.ItemsSource = null;
            PendingCountBadge.Visibility = Visibility.Collapsed;
            NoPendingText.Visibility = Visibility.Visible;
        }

        // Sent but not yet accepted (not actionable — waiting on recipient)
        var sent = (sharesResult.Data ?? [])
            .Where(s => s.Status == "pending" && s.SharedByUserId == userId)
            .ToList();
        if (sent.Count > 0)
        {
            SentList.ItemsSource = sent;
            NoSentText.Visibility = Visibility.Collapsed;
        }
        else
        {
            SentList.ItemsSource = null;
            NoSentText.Visibility = Visibility.Visible;
        }
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var syncRoot = GrassPaths.SyncRoot;

        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            InitialDirectory = syncRoot,
            SelectedPath = syncRoot
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        var selected = dialog.SelectedPath;
        // Trimming lets the check work whether or not SyncRoot ends in a separator.
        var trimmedRoot = Path.TrimEndingDirectorySeparator(syncRoot);

        // Matching the root plus a trailing separator keeps a sibling such as "Grass2" next to
        // "Grass" from passing as inside. The comparison ignores case.
        if (!selected.Equals(trimmedRoot, StringComparison.OrdinalIgnoreCase)
            && !selected.StartsWith(trimmedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            ShowStatus("Please select a folder inside your Grass sync folder", isError: true);
            return;
        }

        var relative = Path.GetRelativePath(syncRoot, selected);
        // Picking the sync root itself gives ".", which becomes an empty field, so
        // CreateShare_Click refuses to share the whole root.
        FolderInput.Text = relative == "." ? "" : relative;
    }

    private async void CreateShare_Click(object sender, RoutedEventArgs e)
    {
        var folder = FolderInput.Text.Trim();
        // Because of SelectedValuePath, this is the chosen contact's Email. When nothing is
        // selected, the typed address is used.
        var email = ShareEmailInput.SelectedValue as string ?? ShareEmailInput.Text.Trim();

        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(email))
            return;

        // Disabling the button during the request stops a double click from sending duplicate
        // invitations.
        ShareBtn.IsEnabled = false;
        ShowStatus("", false);

        var result = await AppServices.Api.CreateShareAsync(folder, email);

        if (result.Success)
        {
            FolderInput.Text = "";
            ShareEmailInput.SelectedIndex = -1;
            ShareEmailInput.Text = "";
            ShowStatus("Share invitation sent", false);
            // The recipient becomes a contact, so that the list offers them next time.
            await AppServices.Api.AddContactAsync(email);
            // Reloading makes the new invitation show under Sent invitations.
            await LoadSharesAsync();
        }
        else
        {
            ShowStatus(result.ErrorMessage ?? "Failed to create share", isError: true);
        }

        ShareBtn.IsEnabled = true;
    }

    private async void AcceptShare_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the ShareId bound in the item template. Any other sender or tag is ignored.
        if (sender is not Button btn || btn.Tag is not string id) return;

        var result = await AppServices.Api.AcceptShareAsync(id);
        if (result.Success)
        {
            await UpdateShareGroupAsync(id, join: true);
            ShowStatus("Share accepted", false);
            await LoadSharesAsync();
        }
        else
        {
            ShowStatus(result.ErrorMessage ?? "Failed to accept share", isError: true);
        }
    }

    private async void DeclineShare_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string id) return;

        var result = await AppServices.Api.DeclineShareAsync(id);
        if (result.Success)
        {
            await UpdateShareGroupAsync(id, join: false);
            ShowStatus("Share declined", false);
            await LoadSharesAsync();
        }
        else
        {
            ShowStatus(result.ErrorMessage ?? "Failed to decline share", isError: true);
        }
    }

    private async void RevokeShare_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string id) return;

        var result = await AppServices.Api.RevokeShareAsync(id);
        if (result.Success)
        {
            await UpdateShareGroupAsync(id, join: false);
            ShowStatus("Share revoked", false);
            await LoadSharesAsync();
        }
        else
        {
            ShowStatus(result.ErrorMessage ?? "Failed to revoke share", isError: true);
        }
    }

    /// <summary>
    /// Joins or leaves the share's hub group at once, as App joins accepted shares at startup, so
    /// that the partners' peers meet or part without a restart.
    /// </summary>
    private static async Task UpdateShareGroupAsync(string shareId, bool join)
    {
        if (AppServices.Bootstrap == null) return;
        try
        {
            if (join) await AppServices.Bootstrap.JoinShareGroupAsync(shareId);
            else await AppServices.Bootstrap.LeaveShareGroupAsync(shareId);
        }
        catch (Exception ex)
        {
            App.Log($"[Sharing] Share group {shareId} not updated: {ex.Message}");
        }
    }

    private void ShowStatus(string message, bool isError = false)
    {
        // An empty message hides the status line. CreateShare_Click uses this to clear the
        // previous result.
        if (string.IsNullOrEmpty(message))
        {
            StatusText.Visibility = Visibility.Collapsed;
            return;
        }

        StatusText.Text = message;
        // These match the badge colours in the XAML: #E57373 is (229,115,115) and #4CAF50 is
        // (76,175,80).
        StatusText.Foreground = isError
            ? new SolidColorBrush(Color.FromRgb(229, 115, 115))
            : new SolidColorBrush(Color.FromRgb(76, 175, 80));
        StatusText.Visibility = Visibility.Visible;
    }
}
