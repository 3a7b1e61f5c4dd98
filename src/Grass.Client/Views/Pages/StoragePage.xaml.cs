/*
 * A WPF page where the user chooses how many bytes of disk to offer to the shard store and sees
 * the tier, the storage bars and the earnings that follow. On Loaded it reads the saved offer,
 * measures the sync folder, the shard store and the drive, and totals consumed shard bytes from
 * the database. It then renders everything from the byte-count fields, which every step shares.
 * Moving the slider only previews. Apply_Click commits the change: it confirms or warns, evicts or
 * prunes shards, saves the setting, pushes it to the gRPC sync service and the server, and
 * redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Grass.Client.Services;
using Grass.Core.Backup;
using Grass.Data;
using Grass.Data.Managers;
using Grass.Shared.DTOs;

namespace Grass.Client.Views.Pages;

public partial class StoragePage : System.Windows.Controls.Page
{
    /// <summary>
    /// Settings key for the committed offer; a missing value is read back as -1.
    /// </summary>
    private const string OfferedBytesKey = "storage.offered_bytes";
    /// <summary>
    /// Used when nothing is saved: 100 × 1024³ = 107,374,182,400 bytes.
    /// </summary>
    private const long DefaultOfferedBytes = 100L * 1024 * 1024 * 1024; // 100 GB

    private readonly StorageAccountingService _accounting = new();
    /// <summary>
    /// The committed offer. Loading may replace or clamp it, but only Apply_Click changes it on the
    /// user's behalf; slider movement never does.
    /// </summary>
    private long _offeredBytes = DefaultOfferedBytes;
    /// <summary>
    /// Sum of shard_size over stored or verified rows; stays 0 when there is no database.
    /// </summary>
    private long _consumedBytes;
    private long _localFilesBytes;
    private long _storedForOthersBytes;
    /// <summary>
    /// Upper bound for the offer and the slider, derived from the drive holding the sync root.
    /// </summary>
    private long _maxOfferBytes;

    public StoragePage()
    {
        App.Log("[StoragePage] Constructor");
        InitializeComponent();
        // Failures are caught and logged, so a load error leaves the page showing its default
        // values and does not escape the handler.
        Loaded += async (_, _) =>
        {
            try { await LoadAsync(); }
            catch (Exception ex) { App.Log($"[StoragePage] LoadAsync FAILED: {ex}"); }
        };
    }

    private async Task LoadAsync()
    {
        App.Log("[StoragePage] LoadAsync start");

        // The order matters: the saved offer must be loaded before CalculateMaxOffer can clamp it,
        // and every figure must be set before UpdateTierDisplay reads them.
        await LoadSavedSettingsAsync();
        CalculateLocalFilesSize();
        CalculateStoredForOthers();
        CalculateMaxOffer();
        await CalculateConsumedStorageAsync();

        App.Log("[StoragePage] Consumed storage calculated");
        UpdateTierDisplay();

        App.Log("[StoragePage] LoadAsync complete");
    }

    private async Task LoadSavedSettingsAsync()
    {
        if (AppServices.Database == null) return;
        var settings = new SettingsManager(AppServices.Database);
        // -1 marks "never saved"; a saved 0 (disabled) passes the >= 0 check and is kept.
        var saved = await settings.GetLongAsync(OfferedBytesKey, -1);
        if (saved >= 0)
        {
            _offeredBytes = saved;
            App.Log($"[StoragePage] Loaded saved offer: {FormatBytes(_offeredBytes)}");
        }
    }

    private void CalculateLocalFilesSize()
    {
        try
        {
            var syncRoot = GrassPaths.SyncRoot;
            if (Directory.Exists(syncRoot))
            {
                var dir = new DirectoryInfo(syncRoot);
                var files = dir.EnumerateFiles("*", SearchOption.AllDirectories);
                // Recursive sum of every file's length; if the root is missing, the previous value
                // (initially 0) remains, and an enumeration error is caught below and resets it to
                // 0.
                _localFilesBytes = files.Sum(f => f.Length);
            }
            App.Log($"[StoragePage] Local files: {FormatBytes(_localFilesBytes)}");
        }
        catch (Exception ex)
        {
            App.Log($"[StoragePage] Failed to calculate local files: {ex.Message}");
            _localFilesBytes = 0;
        }
    }

    private void CalculateStoredForOthers()
    {
        try
        {
            // A missing shard store counts as 0 bytes.
            _storedForOthersBytes = AppServices.ShardStore?.GetTotalStorageUsed() ?? 0;
            App.Log($"[StoragePage] Stored for others: {FormatBytes(_storedForOthersBytes)}");
        }
        catch (Exception ex)
        {
            App.Log($"[StoragePage] Failed to calculate stored-for-others: {ex.Message}");
            _storedForOthersBytes = 0;
        }
    }

    /// <summary>
    /// Calculate maximum allowed offer based on drive capacity and available space.
    /// Max is the greater of 30% of drive capacity or 50% of free space.
    /// </summary>
    private void CalculateMaxOffer()
    {
        try
        {
            // Worked example: a 500 GiB drive with 100 GiB free gives 150 GiB by capacity and 50
            // GiB by free space, so the cap is 150 GiB.
            var drive = new DriveInfo(Path.GetPathRoot(GrassPaths.SyncRoot)!);
            var maxByCapacity = (long)(drive.TotalSize * 0.30);
            var maxByAvailable = (long)(drive.AvailableFreeSpace * 0.50);
            _maxOfferBytes = Math.Max(maxByCapacity, maxByAvailable);

            // Convert slider max to GB
            var maxGb = (long)(_maxOfferBytes / (1024.0 * 1024 * 1024));

            // The slider maximum is the cap truncated to whole GiB, so it can sit slightly below
            // _maxOfferBytes.
            SliderLimitLabel.Text = $"Maximum: {FormatBytes(_maxOfferBytes)} (limited to the greater of 30% " +
                                    $"of drive capacity or 50% of free space to protect system performance)";
            
            // Update slider max value
            StorageSlider.Maximum = maxGb;

            // Clamp current offer if it exceeds new max
            if (_offeredBytes > _maxOfferBytes)
            {
                // A saved offer of 200 GiB under a 150 GiB cap is shown as 150 GiB; the clamped
                // value is only persisted if the user then applies it.
                _offeredBytes = _maxOfferBytes;
            }

            App.Log($"[StoragePage] Drive total: {FormatBytes(drive.TotalSize)}, " +
                    $"Free: {FormatBytes(drive.AvailableFreeSpace)}, " +
                    $"Max offer: {FormatBytes(_maxOfferBytes)}");
        }
        catch (Exception ex)
        {
            App.Log($"[StoragePage] Failed to calculate max offer: {ex.Message}");
            // On failure only the cap changes: the slider maximum, the limit label and the clamp
            // are all left untouched.
            _maxOfferBytes = 1024L * 1024 * 1024 * 1000; // 1TB fallback
        }
    }

    private async Task CalculateConsumedStorageAsync()
    {
        if (AppServices.Database == null) return;

        App.Log("[StoragePage] Querying consumed storage...");
        _consumedBytes = await GetTotalShardBytesAsync();
        App.Log($"[StoragePage] Consumed bytes: {_consumedBytes}");
    }

    private async Task<long> GetTotalShardBytesAsync()
    {
        if (AppServices.Database == null) return 0;

        // COALESCE makes an empty table yield 0 instead of NULL, so Convert.ToInt64 always gets a
        // number.
        const string sql = @"SELECT COALESCE(SUM(shard_size), 0) 
                             FROM backup_shards 
                             WHERE status IN ('stored', 'verified')";

        var result = await AppServices.Database.ExecuteScalarAsync(sql);
        return Convert.ToInt64(result);
    }

    /// <summary>
    /// Renders the committed state. Assigning StorageSlider.Value near the end raises ValueChanged
    /// when the value differs, so the preview labels are refreshed as well; WPF also coerces that
    /// value to the slider's Maximum.
    /// </summary>
    private void UpdateTierDisplay()
    {
        var status = _accounting.CalculateTierStatus(_offeredBytes, _consumedBytes);

        // A zero offer shows Disabled (grey) whatever tier the accounting returns; otherwise the
        // label is green for Free and orange for anything else.
        TierLabel.Text = _offeredBytes == 0 ? "Disabled"
            : status.Tier == StorageTier.Free ? "Free"
            : "Paid Required";
        TierLabel.Foreground = new System.Windows.Media.SolidColorBrush(
            _offeredBytes == 0 ? System.Windows.Media.Color.FromRgb(0x9E, 0x9E, 0x9E)
            : status.Tier == StorageTier.Free ? System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50)
            : System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00));

        TierMessage.Text = _offeredBytes == 0 ? "Storage contribution is disabled"
            : status.Message;
        // The ratio is meaningful only once something has been consumed.
        RatioLabel.Text = _consumedBytes > 0 ? $"{status.ContributionRatio}x" : "N/A";

        // Local files and minimum offer
        LocalFilesLabel.Text = FormatBytes(_localFilesBytes);
        // The minimum offer is three times the local files, e.g. 20 GiB of files needs 60 GiB.
        var minimumOffer = _localFilesBytes * 3;
        MinimumOfferLabel.Text = _localFilesBytes > 0
            ? FormatBytes(minimumOffer)
            : "N/A (no files yet)";

        // Update storage graph
        OfferedLabel.Text = FormatBytes(_offeredBytes);
        ConsumedLabel.Text = FormatBytes(_consumedBytes);
        StoredForOthersLabel.Text = FormatBytes(_storedForOthersBytes);

        var maxWidth = 400.0;
        // Bars are scaled against the largest of the five values, so the largest is 400 wide. With
        // a 150 GiB maximum, 30 GiB consumed is drawn 80 wide. The local and offered bars keep a
        // 2-unit minimum even at zero, while the others collapse to 0.
        var maxBytes = new[] { _localFilesBytes, minimumOffer, _offeredBytes, _consumedBytes, _storedForOthersBytes }.Max();

        // When all five values are zero the widths are left as they were.
        if (maxBytes > 0)
        {
            LocalFilesBar.Width = Math.Max(2, maxWidth * _localFilesBytes / maxBytes);
            MinimumOfferBar.Width = _localFilesBytes > 0 ? Math.Max(2, maxWidth * minimumOffer / maxBytes) : 0;
            OfferedBar.Width = Math.Max(2, maxWidth * _offeredBytes / maxBytes);
            ConsumedBar.Width = _consumedBytes > 0 ? Math.Max(2, maxWidth * _consumedBytes / maxBytes) : 0;
            StoredForOthersBar.Width = _storedForOthersBytes > 0 ? Math.Max(2, maxWidth * _storedForOthersBytes / maxBytes) : 0;
        }

        // Update slider (convert bytes to GB)
        StorageSlider.Value = _offeredBytes / (1024.0 * 1024 * 1024); // bytes to GB

        // Update earnings display
        UpdateEarningsDisplay(_offeredBytes);
    }

    /// <summary>
    /// The slider previews a candidate offer without committing anything.
    /// </summary>
    private void StorageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent is still building the page, before the
        // later named elements are assigned.
        if (SliderValueLabel is null) return;

        // Fractional GB are truncated, so 12.7 becomes 12 GB.
        var sliderValueGb = (long)e.NewValue;
        SliderValueLabel.Text = sliderValueGb == 0 ? "0 GB (disabled)" : $"{sliderValueGb} GB";

        var offeredBytes = sliderValueGb * 1024L * 1024 * 1024;
        var status = _accounting.CalculateTierStatus(offeredBytes, _consumedBytes);

        if (SliderTierPreview is not null)
        {
            // The tier message is shown only when there is consumption to compare against;
            // otherwise a plain offer line appears.
            if (sliderValueGb == 0)
                SliderTierPreview.Text = "Storage contribution will be disabled";
            else if (_consumedBytes > 0)
                SliderTierPreview.Text = $"With {sliderValueGb} GB offered: {status.Message}";
            else
                SliderTierPreview.Text = $"Offering {sliderValueGb} GB for backup storage";
        }

        // Update earnings preview (convert GB to bytes)
        var previewBytes = (long)e.NewValue * 1024L * 1024 * 1024;
        // Earnings are previewed for the slider value while _offeredBytes stays unchanged.
        UpdateEarningsDisplay(previewBytes);
    }

    /// <summary>
    /// The whole body sits in try so that any failure becomes an error dialog and the old offer
    /// remains committed.
    /// </summary>
    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var oldOffered = _offeredBytes;
            // Truncating to whole GiB means a committed offer is always a multiple of 1 GiB.
            var gb = (long)StorageSlider.Value;
            var newOffered = gb * 1024L * 1024 * 1024;

            if (newOffered == 0)
            {
                var confirm = GrassDialog.Confirm(
                    $"You will no longer store backups for other peers. This means:\n\n" +
                    $"• Your storage contribution will stop offsetting costs\n" +
                    $"• Earnings from storage will stop\n" +
                    $"• Existing shards stored for others will be freed\n\n" +
                    $"Continue?",
                    "Disable Storage Contribution");

                if (!confirm)
                {
                    // Cancelling puts the slider back on the committed offer, which also resets
                    // the preview labels.
                    StorageSlider.Value = oldOffered / (1024.0 * 1024 * 1024);
                    return;
                }

                // Shards are removed and reported before the zero offer is saved.
                await EvictAllShardsAsync();
            }
            else
            {
                var warnings = new List<string>();

                if (newOffered < _storedForOthersBytes)
                {
                    var excess = _storedForOthersBytes - newOffered;
                    warnings.Add($"Your new allocation is below what you're currently storing " +
                               $"for others ({FormatBytes(_storedForOthersBytes)}). {FormatBytes(excess)} of " +
                               $"shards will be freed and your earnings will be reduced.");
                }

                // This threshold is three times consumption, while the display's minimum offer
                // uses three times local files. For example, 40 GiB consumed warns for any offer
                // below 120 GiB.
                if (_consumedBytes > 0 && newOffered < _consumedBytes * 3)
                {
                    warnings.Add("Your allocation will fall below the free tier threshold " +
                               "(3× your backup consumption). You will incur costs for your own " +
                               "storage needs on the network.");
                }

                if (warnings.Count > 0)
                {
                    // Warnings are informational only; the change proceeds regardless.
                    GrassDialog.Show(string.Join("\n\n", warnings), "Storage Reduced");
                }

                if (newOffered < _storedForOthersBytes)
                {
                    // Pruning happens only when the new offer is below what the store currently
                    // holds.
                    await PruneExcessShardsAsync(newOffered);
                }
            }

            // Reached only if eviction or pruning did not throw, so an earlier failure leaves the
            // old offer committed.
            _offeredBytes = newOffered;

            if (AppServices.Database is not null)
            {
                var settings = new SettingsManager(AppServices.Database);
                await settings.SetLongAsync(OfferedBytesKey, _offeredBytes);
                App.Log($"[StoragePage] Saved offer: {FormatBytes(_offeredBytes)}");
            }

            // Only runs when a sync service exists; otherwise the new capacity is just saved and
            // registered.
            if (AppServices.GrpcServer?.SyncService is not null)
            {
                AppServices.GrpcServer.SyncService.OfferedCapacityBytes = _offeredBytes;
            }

            // Registration failures are only logged. Re-measuring the store afterwards makes the
            // display reflect any pruning.
            await RegisterCapacityWithServerAsync();
            CalculateStoredForOthers();
            UpdateTierDisplay();

            if (newOffered == 0)
            {
                GrassDialog.Show("Storage contribution has been disabled.", "Storage Updated");
            }
            else
            {
                GrassDialog.Show($"Storage allocation set to {gb} GB.", "Storage Updated");
            }
        }
        catch (Exception ex)
        {
            App.Log($"[StoragePage] Apply FAILED: {ex}");
            GrassDialog.Show("Failed to save: " + ex.Message, "Error");
        }
    }

    private async Task RegisterCapacityWithServerAsync()
    {
        if (AppServices.Identity is null) return;

        try
        {
            // The version is formatted as major.minor.build, falling back to "1.0.0" when the
            // assembly has none.
            var appVersion = typeof(global::Grass.Client.App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
            var request = new RegisterBackupPeerRequest
            {
                PeerId = AppServices.Identity.PeerId,
                Endpoint = $"{AppServices.Identity.PeerId}@{AppServices.ExternalIp ?? "0.0.0.0"}:{AppServices.GrpcPort}",
                CapacityBytes = _offeredBytes,
                CandidatesJson = AppServices.LocalCandidatesJson,
                NatType = AppServices.DetectedNatType.ToString(),
                ClientVersion = appVersion
            };

            // Failures are logged and not retried; the capacity stays saved locally either way.
            var result = await AppServices.Api.RegisterBackupPeerAsync(request);
            if (result.Success)
            {
                App.Log($"[StoragePage] Registered capacity with server: {FormatBytes(_offeredBytes)}");
            }
            else
            {
                App.Log($"[StoragePage] Failed to register capacity: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            App.Log($"[StoragePage] RegisterBackupPeer failed: {ex.Message}");
        }
    }

    private async Task EvictAllShardsAsync()
    {
        // Identity is required because eviction reports carry the PeerId.
        if (AppServices.ShardStore is null || AppServices.Identity is null) return;

        App.Log("[StoragePage] Evicting all shards stored for others...");

        // Shards are collected before deletion so that their sizes are read while the files still
        // exist and the full list can be reported.
        var evicted = CollectAllStoredShards();
        foreach (var (fileHash, shardIndex, _) in evicted)
        {
            AppServices.ShardStore.RemoveShard(fileHash, shardIndex);
        }

        await ReportEvictedShardsAsync(evicted);

        // Reset directly here; Apply_Click re-measures afterwards anyway.
        _storedForOthersBytes = 0;
        App.Log($"[StoragePage] Evicted {evicted.Count} shards");
    }

    private async Task PruneExcessShardsAsync(long newCapacity)
    {
        if (AppServices.ShardStore is null || AppServices.Identity is null) return;

        var excess = _storedForOthersBytes - newCapacity;
        App.Log($"[StoragePage] Pruning {FormatBytes(excess)} of shards...");

        var allShards = CollectAllStoredShards();
        // Removal starts from the end of the collected list.
        allShards.Reverse();

        var evicted = new List<(string fileHash, int shardIndex, int size)>();
        long evictedBytes = 0;

        foreach (var shard in allShards)
        {
            // The loop stops once the removed bytes reach the excess, so it can overshoot by up to
            // one shard: a 10 MiB excess with 4 MiB shards removes 3 shards (12 MiB).
            if (evictedBytes >= excess) break;
            AppServices.ShardStore.RemoveShard(shard.fileHash, shard.shardIndex);
            evicted.Add(shard);
            evictedBytes += shard.shardSize;
        }

        await ReportEvictedShardsAsync(evicted);
        App.Log($"[StoragePage] Pruned {evicted.Count} shards ({FormatBytes(evictedBytes)})");
    }

    /// <summary>
    /// Treats each subdirectory name under ShardsDir as a file hash and asks the store for that
    /// hash's shard indices and their sizes.
    /// </summary>
    private List<(string fileHash, int shardIndex, int shardSize)> CollectAllStoredShards()
    {
        var store = AppServices.ShardStore;
        if (store is null) return new();

        var shardsDir = GrassPaths.ShardsDir;
        if (!Directory.Exists(shardsDir)) return new();

        var result = new List<(string fileHash, int shardIndex, int shardSize)>();
        foreach (var fileHashDir in Directory.GetDirectories(shardsDir))
        {
            var fileHash = Path.GetFileName(fileHashDir);
            var indices = store.GetStoredShardIndices(fileHash);
            foreach (var idx in indices)
            {
                // The size is narrowed to int to fit the report entry.
                var size = (int)store.GetShardSize(fileHash, idx);
                result.Add((fileHash, idx, size));
            }
        }

        return result;
    }

    private async Task ReportEvictedShardsAsync(
        List<(string fileHash, int shardIndex, int shardSize)> evicted)
    {
        // An empty list sends no request at all.
        if (evicted.Count == 0 || AppServices.Identity is null) return;

        try
        {
            var request = new EvictShardsRequest
            {
                PeerId = AppServices.Identity.PeerId,
                Entries = evicted.Select(e => new EvictedShardEntry(e.fileHash, e.shardIndex, e.shardSize)).ToList()
            };

            // A failed report is only logged; the shards are already gone locally.
            var result = await AppServices.Api.EvictShardsAsync(request);
            if (result.Success)
            {
                App.Log($"[StoragePage] Reported {evicted.Count} evicted shards to server");
            }
            else
            {
                App.Log($"[StoragePage] Failed to report evicted shards: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            App.Log($"[StoragePage] ReportEvictedShards failed: {ex.Message}");
        }
    }

    private void UpdateEarningsDisplay(long offeredBytes)
    {
        if (EarnableCapacityLabel is null) return;

        // Earnable capacity depends on both the offer and the local files, so the same offer can
        // earn less as local files grow.
        var maxEarnings = _accounting.CalculateMaxEarnings(offeredBytes, _localFilesBytes);
        // A non-positive earnable amount means the offer is fully taken up by the free tier
        // minimum.
        EarnableCapacityLabel.Text = maxEarnings.EarnableGb > 0
            ? $"{maxEarnings.EarnableGb:F1} GB"
            : "0 GB (allocation covers free tier minimum)";

        EarningsAt100Label.Text = $"${maxEarnings.MonthlyAt100Percent:F2}";
    }

    /// <summary>
    /// Uses binary units with one decimal, e.g. 1536 is "1.5 KB" and 150 × 1024³ is "150.0 GB";
    /// anything below 1024, negatives included, prints as plain bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        return bytes switch
        {
            >= 1024L * 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024 * 1024):F1} TB",
            >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):F1} GB",
            >= 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            >= 1024 => $"{bytes / 1024.0:F1} KB",
            _ => $"{bytes} B"
        };
    }
}
