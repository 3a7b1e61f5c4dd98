/*
 * Shows the user's storage tier when the page loads. It adds up the sizes of backup shards marked
 * stored or verified, reads the offered-storage setting (or uses a built-in default), and passes
 * both to the accounting service. The tier that comes back sets the label's text, colour and
 * description. Load errors are logged rather than thrown, and the payout button only shows a
 * notice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Grass.Core.Backup;
using Grass.Data;
using Grass.Data.Managers;
using Microsoft.Data.Sqlite;

namespace Grass.Client.Views.Pages;

public partial class PaymentsPage : Page
{
    private readonly StorageAccountingService _accounting = new StorageAccountingService();
    private const string OfferedBytesKey = "storage.offered_bytes";
    private const long DefaultOfferedBytes = 107_374_182_400L;

    public PaymentsPage()
    {
        App.Log("[PaymentsPage] Constructor");
        InitializeComponent();
        // The Loaded handler is an async lambda, so this try/catch stops an exception from
        // escaping to the dispatcher. A failure only leaves the labels unset and writes a log
        // line.
        Loaded += async (_, _) =>
        {
            try { await LoadAsync(); }
            catch (Exception ex) { App.Log($"[PaymentsPage] LoadAsync FAILED: {ex}"); }
        };
    }

    private async Task LoadAsync()
    {
        App.Log("[PaymentsPage] LoadAsync start");

        var consumedBytes = await GetConsumedBytesAsync();

        var offeredBytes = DefaultOfferedBytes;
        if (AppServices.Database != null)
        {
            var settings = new SettingsManager(AppServices.Database);
            // A missing or non-positive stored value (read with 0 as its default) keeps the
            // built-in default, so a saved 0 cannot mean offering nothing.
            var stored = await settings.GetLongAsync(OfferedBytesKey, 0);
            if (stored > 0) offeredBytes = stored;
        }

        var status = _accounting.CalculateTierStatus(offeredBytes, consumedBytes);

        CurrentTierLabel.Text = status.Tier == StorageTier.Free ? "Free" : "Paid Required";
        CurrentTierLabel.Foreground = new SolidColorBrush(
            status.Tier == StorageTier.Free
                ? Color.FromRgb(76, 175, 80)
                : Color.FromRgb(255, 152, 0));

        TierDescriptionText.Text = status.Tier == StorageTier.Free
            ? "You're on the free tier. Keep offering at least 3x the storage you consume."
            : $"Your contribution ratio is {status.ContributionRatio}x (need 3x for free tier). Increase offered storage or add a payment method.";

        App.Log("[PaymentsPage] LoadAsync complete");
    }

    private async Task<long> GetConsumedBytesAsync()
    {
        // With no database, consumption counts as 0.
        if (AppServices.Database == null) return 0;

        // COALESCE returns 0 rather than NULL when no rows match, so the Int64 conversion below
        // always receives a number.
        var total = await AppServices.Database.ExecuteScalarAsync(
            "SELECT COALESCE(SUM(shard_size), 0) FROM backup_shards WHERE status IN ('stored', 'verified')");

        return Convert.ToInt64(total);
    }

    /// <summary>
    /// Only shows an informational dialog; nothing is connected or saved.
    /// </summary>
    private void ConnectStripe_Click(object sender, RoutedEventArgs e)
    {
        GrassDialog.Show(
            "Stripe Connect integration is not yet available. This will allow you to receive payouts for your storage contributions.",
            "Coming Soon");
    }
}
