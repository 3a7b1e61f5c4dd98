using Grass.Core.Interfaces;
using Grass.Data.Managers;

namespace Grass.SyncEngine
{
    /// <summary>
    /// Daily cleanup service that removes expired version history and trash entries.
    /// Runs one cleanup 1 minute after start, then repeats every 24 hours.
    /// </summary>
    public sealed class CleanupService : IDisposable
    {
        private readonly VersionHistoryManager _versionHistory;
        private readonly TrashManager _trashManager;
        private readonly int _retentionDays;
        /// <summary>
        /// This is System.Threading.Timer, so callbacks run on thread-pool threads.
        /// </summary>
        private Timer? _timer;
        private bool _disposed;

        /// <summary>
        /// Optional: ShardManager for cleaning up stale off-site replicas.
        /// </summary>
        public ShardManager? ShardManager { get; set; }

        /// <summary>
        /// Optional: peer transport for sending delete commands to peers holding stale shards.
        /// </summary>
        public IPeerTransport? PeerTransport { get; set; }

        /// <summary>
        /// Optional: callback to resolve a PeerId to its live endpoint URL.
        /// Returns null if peer is offline.
        /// </summary>
        public Func<string, string?>? ResolvePeerEndpoint { get; set; }

        /// <summary>
        /// Optional: callback to notify server of deleted shards.
        /// </summary>
        public Func<List<Core.Models.ShardAssignment>, Task>? OnStaleShardsDeleted { get; set; }

        /// <summary>Logger callback.</summary>
        public Action<string>? Log { get; set; }

        /// <summary>
        /// The same retention period in days applies to version history, trash and stale shards.
        /// </summary>
        public CleanupService(VersionHistoryManager versionHistory, TrashManager trashManager, int retentionDays = 30)
        {
            _versionHistory = versionHistory;
            _trashManager = trashManager;
            _retentionDays = retentionDays;
        }

        /// <summary>
        /// Start the daily cleanup service.
        /// Runs once after 1 minute, then every 24 hours.
        /// </summary>
        public void Start()
        {
            // First run after 1 minute, then every 24 hours
            _timer = new Timer(OnTimerElapsed, null,
                TimeSpan.FromMinutes(1), TimeSpan.FromHours(24));
        }

        public void Stop()
        {
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _timer?.Dispose();
            _timer = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            Stop();
            _disposed = true;
        }

        /// <summary>
        /// This is async void, so it cannot be awaited. The catch-all keeps exceptions from going
        /// unobserved and crashing the process.
        /// </summary>
        private async void OnTimerElapsed(object? state)
        {
            try
            {
                await RunCleanupAsync();
            }
            catch (Exception ex)
            {
                // Cleanup is non-critical, don't crash
                Log?.Invoke($"[Cleanup] Cleanup failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Run cleanup immediately (called by the internal timer and exposed for testing).
        /// </summary>
        internal async Task RunCleanupAsync()
        {
            // The steps run in order. An exception in version cleanup skips trash and shard
            // cleanup for this run.
            await _versionHistory.CleanupExpiredAsync(_retentionDays);
            await _trashManager.CleanupExpiredAsync(_retentionDays);
            await CleanupStaleShardsAsync();
        }

        private async Task CleanupStaleShardsAsync()
        {
            // Shard cleanup runs only when all three dependencies are set. Otherwise it silently
            // does nothing.
            if (ShardManager == null || PeerTransport == null || ResolvePeerEndpoint == null)
                return;

            try
            {
                var staleShards = await ShardManager.GetStaleShardsAsync(_retentionDays);
                if (staleShards.Count == 0)
                    return;

                Log?.Invoke($"[Cleanup] Found {staleShards.Count} stale shards past retention");

                var deleted = new List<Core.Models.ShardAssignment>();
                var peerSuccessCount = new Dictionary<string, int>();

                foreach (var shard in staleShards)
                {
                    var endpoint = ResolvePeerEndpoint(shard.PeerId);
                    // Shards on an offline peer stay assigned and are retried on the next daily
                    // run.
                    if (endpoint == null)
                    {
                        Log?.Invoke($"[Cleanup] Peer {shard.PeerId[..Math.Min(8, shard.PeerId.Length)]}... offline, skipping shard {shard.ShardIndex} of {shard.FileHash[..Math.Min(8, shard.FileHash.Length)]}...");
                        continue;
                    }

                    try
                    {
                        // Each peer delete is limited to 10 seconds, so one unresponsive peer
                        // cannot stall the loop indefinitely.
                        using var cts = new CancellationTokenSource(10_000);
                        bool ok = await PeerTransport.DeleteShardAsync(endpoint, shard.FileHash, shard.ShardIndex, cts.Token);
                        if (ok)
                        {
                            // The local assignment is removed only after the peer confirms the
                            // delete. A false result leaves the shard to be retried.
                            await ShardManager.RemoveShardAssignmentAsync(shard.FileHash, shard.ShardIndex, shard.PeerId);
                            deleted.Add(shard);
                            // The count is per peer, so the log can report how many distinct peers
                            // were cleaned.
                            peerSuccessCount.TryGetValue(shard.PeerId, out var c);
                            peerSuccessCount[shard.PeerId] = c + 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log?.Invoke($"[Cleanup] Delete shard {shard.ShardIndex} of {shard.FileHash[..Math.Min(8, shard.FileHash.Length)]}... from {shard.PeerId[..Math.Min(8, shard.PeerId.Length)]}... failed: {ex.Message}");
                    }
                }

                if (deleted.Count > 0)
                {
                    // If this callback throws, the outer catch logs it. The local assignments have
                    // already been removed by then.
                    if (OnStaleShardsDeleted != null)
                        await OnStaleShardsDeleted(deleted);

                    Log?.Invoke($"[Cleanup] Deleted {deleted.Count} stale shards from {peerSuccessCount.Count} peers, removed from server");
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke($"[Cleanup] Stale shard cleanup failed: {ex.Message}");
            }
        }
    }
}
