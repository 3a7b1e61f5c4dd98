/*
 * Shows three lists of peers (account, shared and backup) from the API, with per-peer connection
 * health from the local peer connection service, plus this device's NAT type. On load, LoadAsync
 * fetches the peers and then the NAT type, and after that a 30-second DispatcherTimer refreshes
 * only the peer lists until the page unloads. LoadPeersAsync keeps the raw DTO lists in fields,
 * turns each into view models, binds them and updates the tab counts. It then calls
 * UpdateTabVisibility, which shows only the list matching _activeTab. Tab clicks change _activeTab
 * and rerun UpdateTabVisibility without fetching again. LoadNatTypeAsync reads a stored NAT type
 * from the local database, runs STUN detection and stores the result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Grass.Client.Services;
using Grass.Core.Net;
using Grass.Data.Managers;

namespace Grass.Client.Views.Pages;

public partial class PeersPage : Page
{
    /// <summary>
    /// Holds exactly "Account", "Shared" or "Backup", and UpdateTabVisibility compares against
    /// these strings; any other value hides all three lists, while the empty-state check falls back
    /// to the account list.
    /// </summary>
    private string _activeTab = "Account";
    private System.Windows.Threading.DispatcherTimer? _autoRefreshTimer;
    /// <summary>
    /// Each load replaces these lists whole; a failed API call yields an empty list rather than
    /// keeping the old data.
    /// </summary>
    private List<Shared.DTOs.AccountPeerResponse>? _rawAccountPeers;
    private List<Shared.DTOs.SharedPeerResponse>? _rawSharedPeers;
    private List<Shared.DTOs.BackupStoragePeerResponse>? _rawBackupPeers;

    public PeersPage()
    {
        App.Log($"[PeersPage] Constructor");
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            try
            {
                // Peers load before the timer starts, so the first tick comes 30 seconds after the
                // first load, not sooner; a failed load still starts it.
                await LoadAsync();
            }
            catch (Exception ex) { App.Log($"[PeersPage] LoadAsync FAILED: {ex}"); }
            StartAutoRefresh();
        };
        // Unloaded stops and discards the timer, so a later Loaded event creates a fresh one after
        // reloading.
        Unloaded += (_, _) => StopAutoRefresh();
    }

    private void StartAutoRefresh()
    {
        // Keeps a second timer from being created if Loaded fires again while one is still
        // running.
        if (_autoRefreshTimer != null) return;
        _autoRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30),
        };
        // A tick refreshes only the peers, not the NAT type, which would repeat the STUN round
        // trips; exceptions are swallowed, so a failed refresh leaves the previous lists bound and
        // the timer keeps ticking.
        _autoRefreshTimer.Tick += async (_, _) =>
        {
            try { await LoadPeersAsync(); }
            catch { }
        };
        _autoRefreshTimer.Start();
    }

    private void StopAutoRefresh()
    {
        _autoRefreshTimer?.Stop();
        _autoRefreshTimer = null;
    }

    private async Task LoadAsync()
    {
        // Runs in order, so peers are bound before STUN detection starts; if LoadPeersAsync
        // throws, the NAT section is not loaded.
        await LoadPeersAsync();
        await LoadNatTypeAsync();
    }

    private async Task LoadPeersAsync()
    {
        // All three requests start before any await, so they run at the same time; if any of them
        // throws, WhenAll rethrows and no list is rebound.
        var accountTask = AppServices.Api.GetAccountPeersAsync();
        var sharedTask = AppServices.Api.GetSharedPeersAsync();
        var backupTask = AppServices.Api.GetBackupStoragePeersAsync();

        await Task.WhenAll(accountTask, sharedTask, backupTask);

        // These awaits only read tasks that WhenAll has already completed.
        var accountResult = await accountTask;
        var sharedResult = await sharedTask;
        var backupResult = await backupTask;

        // A successful result is assumed to carry Data. An unsuccessful one becomes an empty list,
        // so that tab shows a count of 0 and the empty-state text.
        _rawAccountPeers = accountResult.Success ? accountResult.Data! : new();
        _rawSharedPeers = sharedResult.Success ? sharedResult.Data! : new();
        _rawBackupPeers = backupResult.Success ? backupResult.Data! : new();

        var localPeerId = AppServices.Identity?.PeerId;
        // Removes this device from the account list by peer ID, so the tab lists only other
        // devices.
        if (localPeerId != null && _rawAccountPeers != null)
            _rawAccountPeers = _rawAccountPeers.Where(p => p.PeerId != localPeerId).ToList();

        // Builds a health lookup keyed by peer ID. The discovered peers must have distinct IDs,
        // since ToDictionary throws on a duplicate key. With no connection service or no result,
        // an empty map is used, and every peer gets the no-ping-data state.
        var healthByPeerId = AppServices.PeerConnection?.GetDiscoveredPeers()?.ToDictionary(p => p.PeerId)
            ?? new Dictionary<string, Grass.Core.Net.PeerInfo>();

        var accountVMs = (_rawAccountPeers ?? new()).Select(p => BuildAccountVM(p, healthByPeerId)).ToList();
        var sharedVMs = (_rawSharedPeers ?? new()).Select(p => BuildSharedVM(p, healthByPeerId)).ToList();
        var backupVMs = (_rawBackupPeers ?? new()).Select(p => BuildBackupVM(p, healthByPeerId)).ToList();

        AccountPeerList.ItemsSource = accountVMs;
        SharedPeerList.ItemsSource = sharedVMs;
        BackupPeerList.ItemsSource = backupVMs;

        TabAccountText.Text = $"My Account Peers ({accountVMs.Count})";
        TabSharedText.Text = $"My Shared Peers ({sharedVMs.Count})";
        TabBackupText.Text = $"My Backup Peers ({backupVMs.Count})";

        // Called last so that the empty-state check sees the ItemsSource just assigned.
        UpdateTabVisibility();
    }

    private AccountPeerViewModel BuildAccountVM(Shared.DTOs.AccountPeerResponse p, Dictionary<string, Grass.Core.Net.PeerInfo> health)
    {
        // If the peer has no health entry, info stays null, and the brushes and tooltips below
        // fall into the no-ping-data case.
        health.TryGetValue(p.PeerId, out var info);
        return new AccountPeerViewModel
        {
            FullPeerId = p.PeerId,
            ShortPeerId = p.PeerId.Length > 12 ? p.PeerId[..12] + "..." : p.PeerId,
            Endpoint = p.Endpoint,
            Status = p.Status,
            LastSeenText = p.LastHeartbeat.ToString("yyyy-MM-dd HH:mm"),
            VersionText = p.ClientVersion != null ? $"v{p.ClientVersion}" : "",
            StatusBrush = GetStatusBrush(p.Status),
            OutboundBrush = GetHealthBrush(info?.OutboundHealthy, info?.LastOutboundPingUtc),
            InboundBrush = GetHealthBrush(info?.InboundHealthy, info?.LastInboundPingUtc),
            OutboundTooltip = GetHealthTooltip("Outbound", info?.OutboundHealthy, info?.LastOutboundPingUtc),
            InboundTooltip = GetHealthTooltip("Inbound", info?.InboundHealthy, info?.LastInboundPingUtc)
        };
    }

    private SharedPeerViewModel BuildSharedVM(Shared.DTOs.SharedPeerResponse p, Dictionary<string, Grass.Core.Net.PeerInfo> health)
    {
        // Same health lookup as BuildAccountVM; only OwnerEmail differs in the shared view model.
        health.TryGetValue(p.PeerId, out var info);
        return new SharedPeerViewModel
        {
            FullPeerId = p.PeerId,
            ShortPeerId = p.PeerId.Length > 12 ? p.PeerId[..12] + "..." : p.PeerId,
            Endpoint = p.Endpoint,
            Status = p.Status,
            OwnerEmail = p.OwnerEmail,
            StatusBrush = GetStatusBrush(p.Status),
            OutboundBrush = GetHealthBrush(info?.OutboundHealthy, info?.LastOutboundPingUtc),
            InboundBrush = GetHealthBrush(info?.InboundHealthy, info?.LastInboundPingUtc),
            OutboundTooltip = GetHealthTooltip("Outbound", info?.OutboundHealthy, info?.LastOutboundPingUtc),
            InboundTooltip = GetHealthTooltip("Inbound", info?.InboundHealthy, info?.LastInboundPingUtc)
        };
    }

    private BackupPeerViewModel BuildBackupVM(Shared.DTOs.BackupStoragePeerResponse p, Dictionary<string, Grass.Core.Net.PeerInfo> health)
    {
        // Same health lookup as the other builders; storage figures replace the last-seen and
        // version fields.
        health.TryGetValue(p.PeerId, out var info);
        return new BackupPeerViewModel
        {
            FullPeerId = p.PeerId,
            ShortPeerId = p.PeerId.Length > 12 ? p.PeerId[..12] + "..." : p.PeerId,
            Endpoint = p.Endpoint,
            Status = p.Status,
            StorageText = FormatStorage(p.ShardCount, p.TotalStoredBytes),
            StatusBrush = GetStatusBrush(p.Status),
            OutboundBrush = GetHealthBrush(info?.OutboundHealthy, info?.LastOutboundPingUtc),
            InboundBrush = GetHealthBrush(info?.InboundHealthy, info?.LastInboundPingUtc),
            OutboundTooltip = GetHealthTooltip("Outbound", info?.OutboundHealthy, info?.LastOutboundPingUtc),
            InboundTooltip = GetHealthTooltip("Inbound", info?.InboundHealthy, info?.LastInboundPingUtc)
        };
    }

    /// <summary>
    /// Uses 1024-based units, checked from largest to smallest. For example, 3 shards and 1,572,864
    /// bytes are under 1 GiB but at least 1 MiB, giving "3 shards | 1.5 MB", while 500 bytes gives
    /// "500 B".
    /// </summary>
    private static string FormatStorage(int shardCount, long totalBytes)
    {
        string sizeStr = totalBytes >= 1024L * 1024 * 1024
            ? $"{totalBytes / (1024.0 * 1024 * 1024):F1} GB"
            : totalBytes >= 1024L * 1024
                ? $"{totalBytes / (1024.0 * 1024):F1} MB"
                : totalBytes >= 1024
                    ? $"{totalBytes / 1024.0:F1} KB"
                    : $"{totalBytes} B";
        return $"{shardCount} shards | {sizeStr}";
    }

    /// <summary>
    /// Changes only presentation and never fetches data, so tab switches are instant and show the
    /// lists from the last load.
    /// </summary>
    private void UpdateTabVisibility()
    {
        AccountPeerList.Visibility = _activeTab == "Account" ? Visibility.Visible : Visibility.Collapsed;
        SharedPeerList.Visibility = _activeTab == "Shared" ? Visibility.Visible : Visibility.Collapsed;
        BackupPeerList.Visibility = _activeTab == "Backup" ? Visibility.Visible : Visibility.Collapsed;

        TabAccount.Background = _activeTab == "Account"
            ? new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33))
            : System.Windows.Media.Brushes.Transparent;
        TabShared.Background = _activeTab == "Shared"
            ? new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33))
            : System.Windows.Media.Brushes.Transparent;
        TabBackup.Background = _activeTab == "Backup"
            ? new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33))
            : System.Windows.Media.Brushes.Transparent;

        // FindResource throws if either resource key cannot be found from this page.
        var grassGreen = (System.Windows.Media.Brush)FindResource("GrassGreen");
        var dimText = (System.Windows.Media.Brush)FindResource("TextBrush");
        TabAccountText.Foreground = _activeTab == "Account" ? grassGreen : dimText;
        TabSharedText.Foreground = _activeTab == "Shared" ? grassGreen : dimText;
        TabBackupText.Foreground = _activeTab == "Backup" ? grassGreen : dimText;

        var activeList = _activeTab switch
        {
            "Shared" => SharedPeerList,
            "Backup" => BackupPeerList,
            _ => AccountPeerList
        };
        // Counts items only when ItemsSource is an ICollection; before the first load ItemsSource
        // is null, so the empty-state text shows.
        var hasPeers = activeList.ItemsSource is System.Collections.ICollection items && items.Count > 0;
        NoPeersText.Visibility = hasPeers ? Visibility.Collapsed : Visibility.Visible;

        TabDescriptionText.Text = _activeTab switch
        {
            "Account" => "Other devices signed in with your account.",
            "Shared" => "Peers from contacts who have shared access with you.",
            "Backup" => "Peers that store encrypted backup shards of your files.",
            _ => ""
        };
    }

    /// <summary>
    /// The three tab handlers differ only in the tab name they set; none of them reloads data.
    /// </summary>
    private void TabAccount_Click(object sender, MouseButtonEventArgs e)
    {
        _activeTab = "Account";
        UpdateTabVisibility();
    }

    private void TabShared_Click(object sender, MouseButtonEventArgs e)
    {
        _activeTab = "Shared";
        UpdateTabVisibility();
    }

    private void TabBackup_Click(object sender, MouseButtonEventArgs e)
    {
        _activeTab = "Backup";
        UpdateTabVisibility();
    }

    /// <summary>
    /// Only the exact lowercase "online" gets green; any other status, including null, gets gray.
    /// </summary>
    private static Brush GetStatusBrush(string? status) => status switch
    {
        "online" => new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)),
        _ => new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E))
    };

    /// <summary>
    /// Gives three states: amber with no ping time, green if healthy and pinged under 90 seconds
    /// ago, otherwise red. For example, healthy with a ping 100 s ago is red, and a recorded ping
    /// with healthy null is also red.
    /// </summary>
    private static Brush GetHealthBrush(bool? healthy, DateTime? lastPingUtc)
    {
        if (lastPingUtc == null)
            return new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));
        var elapsed = DateTime.UtcNow - lastPingUtc.Value;
        if (healthy == true && elapsed.TotalSeconds < 90)
            return new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
        return new SolidColorBrush(Color.FromRgb(0xE5, 0x73, 0x73));
    }

    /// <summary>
    /// Applies the same 90-second rule as GetHealthBrush so the tooltip matches the color; an
    /// elapsed 42.6 s reads "last ping 43s ago".
    /// </summary>
    private static string GetHealthTooltip(string direction, bool? healthy, DateTime? lastPingUtc)
    {
        if (lastPingUtc == null) return $"{direction}: No ping data yet";
        var elapsed = DateTime.UtcNow - lastPingUtc.Value;
        var status = healthy == true && elapsed.TotalSeconds < 90 ? "Healthy" : "Unhealthy";
        return $"{direction}: {status} (last ping {elapsed.TotalSeconds:F0}s ago)";
    }

    private async Task LoadNatTypeAsync()
    {
        // Without a database, the NAT section is left as it is, since both the stored type and the
        // STUN cache need it.
        if (AppServices.Database == null) return;

        var peerId = AppServices.Identity?.PeerId;
        if (peerId != null)
        {
            var peerManager = new PeerManager(AppServices.Database);
            var peer = await peerManager.GetPeerAsync(peerId);
            // The stored name is parsed ignoring case; a string that does not parse is shown as
            // Unknown.
            if (peer?.NatType != null)
            {
                var natType = Enum.TryParse<NatType>(peer.NatType, true, out var parsed)
                    ? parsed : NatType.Unknown;
                DisplayNatType(natType);
            }
        }

        // Show detecting state
        NatTypeText.Text = "Detecting...";
        NatTypeText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));

        // Get STUN servers from the local cache, falling back to the server
        var stunManager = new StunServerManager(AppServices.Database);
        var servers = await stunManager.GetCachedServersAsync();

        // Detection below needs at least two servers. If the cache has fewer, the API list is used
        // and cached only when it has at least two.
        if (servers.Count < 2)
        {
            var stunResult = await AppServices.Api.GetStunServersAsync();
            if (stunResult.Success && stunResult.Data?.Servers.Count >= 2)
            {
                servers = stunResult.Data.Servers;
                await stunManager.CacheServersAsync(servers);
            }
        }

        // With still fewer than two servers, the page shows Unknown and returns without detecting
        // or storing a NAT type.
        if (servers.Count < 2)
        {
            NatTypeText.Text = "Unknown";
            NatDescriptionText.Text = "Could not fetch STUN servers";
            return;
        }

        // Get mapped external endpoint
        var localEndpoint = await StunClient.GetMappedAddressAsync(servers[0]);
        // The endpoint comes from the first server only; a null result leaves the previous
        // endpoint text.
        if (localEndpoint != null)
        {
            ExternalEndpointText.Text = $"External endpoint: {localEndpoint.Address}:{localEndpoint.Port}";
        }

        // Detect NAT
        var detectedType = await NatDetector.DetectAsync(servers);
        DisplayNatType(detectedType);

        // Cache result
        if (peerId != null)
        {
            var peerManager = new PeerManager(AppServices.Database);
            // Stored as the enum name, which the TryParse at the start of this method reads back.
            await peerManager.UpdateNatTypeAsync(peerId, detectedType.ToString());
        }
    }

    /// <summary>
    /// Any value not listed, including Unknown, gets the gray "could not be determined" entry.
    /// </summary>
    private void DisplayNatType(NatType natType)
    {
        var (label, color, description) = natType switch
        {
            NatType.FullCone => ("Full Cone", Color.FromRgb(0x4C, 0xAF, 0x50), "Open NAT. Direct connections possible."),
            NatType.RestrictedCone => ("Restricted", Color.FromRgb(0xFF, 0xC1, 0x07), "Restricted NAT. Direct connections possible with hole-punching."),
            NatType.PortRestrictedCone => ("Port Restricted", Color.FromRgb(0xFF, 0x98, 0x00), "Port-restricted NAT. Direct connections may require relay."),
            NatType.Symmetric => ("Symmetric", Color.FromRgb(0xE5, 0x73, 0x73), "Symmetric NAT. Most restrictive. May need relay."),
            _ => ("Unknown", Color.FromRgb(0x9E, 0x9E, 0x9E), "NAT type could not be determined.")
        };

        NatTypeText.Text = label;
        NatTypeText.Foreground = new SolidColorBrush(color);
        NatDescriptionText.Text = description;
    }

    private void PeerItem_Click(object sender, MouseButtonEventArgs e)
    {
        // Navigates only when the clicked element is a Border whose Tag is a string peer ID.
        // NavigationService is null when the page has no navigation host, and then nothing
        // happens.
        if (sender is Border border && border.Tag is string peerId)
        {
            NavigationService?.Navigate(new PeerDetailPage(peerId));
        }
    }

    /// <summary>
    /// The button is disabled during the load so manual refreshes cannot overlap; timer ticks are
    /// not blocked by it. Exceptions are logged here because an async void handler has no caller to
    /// pass them to.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshBtn.IsEnabled = false;
        try { await LoadAsync(); }
        catch (Exception ex) { App.Log($"[PeersPage] Refresh FAILED: {ex}"); }
        finally { RefreshBtn.IsEnabled = true; }
    }

    /// <summary>
    /// The view models have init-only properties and raise no change events, so each refresh
    /// replaces the whole ItemsSource instead of updating items. The required modifier forces every
    /// builder to set every property.
    /// </summary>
    private class AccountPeerViewModel
    {
        public required string FullPeerId { get; init; }
        public required string ShortPeerId { get; init; }
        public required string Endpoint { get; init; }
        public required string Status { get; init; }
        public required string LastSeenText { get; init; }
        public required string VersionText { get; init; }
        public required Brush StatusBrush { get; init; }
        public required Brush OutboundBrush { get; init; }
        public required Brush InboundBrush { get; init; }
        public required string OutboundTooltip { get; init; }
        public required string InboundTooltip { get; init; }
    }

    private class SharedPeerViewModel
    {
        public required string FullPeerId { get; init; }
        public required string ShortPeerId { get; init; }
        public required string Endpoint { get; init; }
        public required string Status { get; init; }
        public required string OwnerEmail { get; init; }
        public required Brush StatusBrush { get; init; }
        public required Brush OutboundBrush { get; init; }
        public required Brush InboundBrush { get; init; }
        public required string OutboundTooltip { get; init; }
        public required string InboundTooltip { get; init; }
    }

    private class BackupPeerViewModel
    {
        public required string FullPeerId { get; init; }
        public required string ShortPeerId { get; init; }
        public required string Endpoint { get; init; }
        public required string Status { get; init; }
        public required string StorageText { get; init; }
        public required Brush StatusBrush { get; init; }
        public required Brush OutboundBrush { get; init; }
        public required Brush InboundBrush { get; init; }
        public required string OutboundTooltip { get; init; }
        public required string InboundTooltip { get; init; }
    }
}
