/*
 * Shows one peer's local block state, then its reputation and connection history fetched from the
 * server. A failed server call is shown in place as "Unavailable", while an exception is only
 * logged. Block_Click switches the block list entry and then redraws the button.
 */
using System.Windows.Controls;
using Grass.Data.Managers;

namespace Grass.Client.Views.Pages;

/// <summary>One peer: its reputation and connection history from the server, and the local block list.</summary>
public partial class PeerDetailPage : Page
{
    private readonly string _peerId;

    public PeerDetailPage(string peerId)
    {
        _peerId = peerId;
        InitializeComponent();
        PeerIdText.Text = peerId;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The block state loads first, so the button is correct even if the server calls that
            // follow throw.
            await ShowBlockStateAsync();
            var reputation = await AppServices.Api.GetPeerReputationAsync(_peerId);
            // For example, 2 reports, blacklisted, with reasons "a" and "b", reads "2 report(s),
            // blacklisted", followed by a "• a" line and a "• b" line.
            ReputationText.Text = reputation.Success && reputation.Data != null
                ? $"{reputation.Data.ReportCount} report(s){(reputation.Data.IsBlacklisted ? ", blacklisted" : "")}"
                  + string.Concat(reputation.Data.Reasons.Select(r => $"\n• {r}"))
                : $"Unavailable: {reputation.ErrorMessage}";

            var history = await AppServices.Api.GetConnectionTelemetryAsync(_peerId);
            // Each attempt becomes one line in local time, ending in "ok" or "failed" with its
            // reason.
            HistoryList.ItemsSource = history.Success && history.Data != null
                ? history.Data.Select(h => $"{h.Timestamp.ToLocalTime():yyyy-MM-dd HH:mm}  {h.Direction} {h.ConnectionMethod}: "
                    + (h.Success ? "ok" : $"failed {h.ErrorReason}")).ToList()
                : [$"Unavailable: {history.ErrorMessage}"];
        }
        catch (Exception ex) { App.Log($"[PeerDetailPage] Load failed: {ex.Message}"); }
    }

    private async void Block_Click(object sender, RoutedEventArgs e)
    {
        // Without a database there is no block list; ShowBlockStateAsync has already disabled the
        // button in that case.
        if (AppServices.Database == null) return;
        var blocks = new BlockListManager(AppServices.Database);
        if (await blocks.IsBlockedAsync(_peerId))
            await blocks.UnblockPeerAsync(_peerId);
        else
            await blocks.BlockPeerAsync(_peerId, "Blocked by the user");
        // Reading the stored state again keeps the label tied to the database rather than to the
        // click.
        await ShowBlockStateAsync();
    }

    private async Task ShowBlockStateAsync()
    {
        var blocked = AppServices.Database != null && await new BlockListManager(AppServices.Database).IsBlockedAsync(_peerId);
        BlockStatusText.Text = blocked ? "Blocked: its calls are refused." : "Not blocked.";
        BlockBtn.Content = blocked ? "Unblock" : "Block";
        BlockBtn.IsEnabled = AppServices.Database != null;
    }
}
