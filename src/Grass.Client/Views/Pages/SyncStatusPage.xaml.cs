/*
 * Code-behind for a status page that shows the sync engine state, unresolved conflicts, pending
 * queue items and trash entries. LoadAsync refreshes all four in order. It runs on every Loaded
 * event and on the Refresh button, and both callers catch and log failures. Each list loader maps
 * service results into small private view models with preformatted strings, then either binds the
 * list and shows a count badge, or clears the list and shows its empty-state text. The page reads
 * its services from AppServices, and each section is skipped when the service it needs is null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Grass.Client.Views.Pages;

public partial class SyncStatusPage : Page
{
    public SyncStatusPage()
    {
        App.Log("[SyncStatusPage] Constructor");
        InitializeComponent();
        // Loaded can fire more than once, for example when navigating back to the page, so the
        // data is reloaded each time. The catch keeps exceptions from escaping this async void
        // handler.
        Loaded += async (_, _) =>
        {
            try { await LoadAsync(); }
            catch (Exception ex) { App.Log($"[SyncStatusPage] LoadAsync FAILED: {ex}"); }
        };
    }

    /// <summary>
    /// The loaders run one after another. An exception in one skips the ones after it, and the
    /// caller logs it.
    /// </summary>
    private async Task LoadAsync()
    {
        App.Log("[SyncStatusPage] LoadAsync start");
        UpdateSyncState();
        await LoadConflictsAsync();
        await LoadQueueAsync();
        await LoadTrashAsync();
        App.Log("[SyncStatusPage] LoadAsync complete");
    }

    /// <summary>
    /// Picks one of three states: no engine gives "Not Running", at least one connected peer gives
    /// "Connected", and otherwise "Watching". A null PeerConnection counts as zero peers.
    /// </summary>
    private void UpdateSyncState()
    {
        if (AppServices.SyncEngine == null)
        {
            SyncStateLabel.Text = "Not Running";
            SyncStateLabel.Foreground = new SolidColorBrush(Color.FromRgb(158, 158, 158));
            return;
        }

        var peers = AppServices.PeerConnection?.ConnectedPeerCount ?? 0;
        if (peers > 0)
        {
            SyncStateLabel.Text = "Connected";
            SyncStateLabel.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        }
        else
        {
            SyncStateLabel.Text = "Watching";
            SyncStateLabel.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7));
        }
    }

    private async Task LoadConflictsAsync()
    {
        if (AppServices.SyncEngine == null) return;

        // Each time, the entire list is replaced with the fresh result.
        var conflicts = await AppServices.SyncEngine.ConflictManager.GetUnresolvedAsync();

        var items = conflicts.Select(c => new ConflictViewModel
        {
            FilePath = c.FilePath,
            ShortPeerId = c.RemotePeerId.Length > 6 ? c.RemotePeerId[..6] : c.RemotePeerId,
            DateText = c.CreatedAt.ToString("yyyy-MM-dd HH:mm")
        }).ToList();

        if (items.Count > 0)
        {
            ConflictList.ItemsSource = items;
            ConflictCountBadge.Visibility = Visibility.Visible;
            ConflictCountText.Text = items.Count.ToString();
            NoConflictsText.Visibility = Visibility.Collapsed;
        }
        else
        {
            // The count text is left unchanged here, but the badge that holds it is hidden.
            ConflictList.ItemsSource = null;
            ConflictCountBadge.Visibility = Visibility.Collapsed;
            NoConflictsText.Visibility = Visibility.Visible;
        }
    }

    private async Task LoadQueueAsync()
    {
        // This section depends on the database rather than the sync engine, so the queue can still
        // appear while the engine is not running.
        if (AppServices.Database == null) return;

        var queueMgr = new Grass.Data.Managers.SyncQueueManager(AppServices.Database);
        var pending = await queueMgr.GetPendingAsync();

        // The count label is set before the branch, so it reads 0 when the queue is empty.
        QueueCountLabel.Text = pending.Count.ToString();

        if (pending.Count > 0)
        {
            QueueList.ItemsSource = pending.Select(q => new QueueViewModel
            {
                FilePath = q.FilePath,
                Operation = q.Operation.ToUpper(),
                StatusText = q.RetryCount > 0 ? $"Retry {q.RetryCount}/5" : "Pending",
                DateText = q.CreatedAt.ToString("yyyy-MM-dd HH:mm")
            }).ToList();

            QueueBadge.Visibility = Visibility.Visible;
            QueueBadgeText.Text = pending.Count.ToString();
            NoQueueText.Visibility = Visibility.Collapsed;
        }
        else
        {
            QueueList.ItemsSource = null;
            QueueBadge.Visibility = Visibility.Collapsed;
            NoQueueText.Visibility = Visibility.Visible;
        }
    }

    private async Task LoadTrashAsync()
    {
        if (AppServices.SyncEngine == null) return;

        var trash = await AppServices.SyncEngine.TrashManager.ListTrashAsync();
        TrashCountLabel.Text = trash.Count.ToString();

        if (trash.Count > 0)
        {
            TrashList.ItemsSource = trash.Select(t => new TrashViewModel
            {
                Id = t.Id,
                FilePath = t.Path,
                SizeText = FormatBytes(t.FileSize),
                DateText = t.DeletedAt.ToString("yyyy-MM-dd HH:mm")
            }).ToList();

            TrashBadge.Visibility = Visibility.Visible;
            TrashBadgeText.Text = trash.Count.ToString();
            NoTrashText.Visibility = Visibility.Collapsed;
        }
        else
        {
            TrashList.ItemsSource = null;
            TrashBadge.Visibility = Visibility.Collapsed;
            NoTrashText.Visibility = Visibility.Visible;
        }
    }

    private void OpenConflictFolder_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds a file path relative to the sync root. The folder that contains it is opened:
        // "docs/a.txt" opens SyncRoot\docs. Missing folders are ignored without any message.
        if (sender is Button btn && btn.Tag is string dirPath)
        {
            var fullPath = Path.GetDirectoryName(Path.Combine(Grass.Data.GrassPaths.SyncRoot, dirPath));
            if (fullPath != null && Directory.Exists(fullPath))
                Process.Start(new ProcessStartInfo { FileName = fullPath, UseShellExecute = true });
        }
    }

    private async void RestoreTrash_Click(object sender, RoutedEventArgs e)
    {
        if (AppServices.SyncEngine == null) return;
        // Tag must hold a boxed long. Any other type makes the click do nothing.
        if (sender is Button btn && btn.Tag is long trashId)
        {
            try
            {
                await AppServices.SyncEngine.TrashManager.RestoreAsync(trashId);
                // Only the trash list is reloaded. The conflict and queue sections keep their
                // current contents until the next full load.
                await LoadTrashAsync();
            }
            catch (Exception ex)
            {
                GrassDialog.Show($"Failed to restore: {ex.Message}", "Restore Failed");
            }
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while loading, so clicks cannot start overlapping loads. The
        // finally block re-enables it even when the load fails.
        RefreshBtn.IsEnabled = false;
        try { await LoadAsync(); }
        catch (Exception ex) { App.Log($"[SyncStatusPage] Refresh FAILED: {ex}"); }
        finally { RefreshBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Thresholds are powers of 1024, checked from the largest down. For example, 1,572,864 bytes
    /// is at least 1,048,576, so the result is "1.5 MB", while 1023 gives "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        return bytes switch
        {
            >= 1_099_511_627_776 => $"{bytes / 1_099_511_627_776.0:F1} TB",
            >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F1} GB",
            >= 1_048_576 => $"{bytes / 1_048_576.0:F1} MB",
            >= 1024 => $"{bytes / 1024.0:F1} KB",
            _ => $"{bytes} B"
        };
    }

    private class ConflictViewModel
    {
        public required string FilePath { get; init; }
        public required string ShortPeerId { get; init; }
        public required string DateText { get; init; }
    }

    private class QueueViewModel
    {
        public required string FilePath { get; init; }
        public required string Operation { get; init; }
        public required string StatusText { get; init; }
        public required string DateText { get; init; }
    }

    private class TrashViewModel
    {
        /// <summary>
        /// Id is not marked required and defaults to 0. The restore handler reads it back from the
        /// button Tag.
        /// </summary>
        public long Id { get; init; }
        public required string FilePath { get; init; }
        public required string SizeText { get; init; }
        public required string DateText { get; init; }
    }
}
