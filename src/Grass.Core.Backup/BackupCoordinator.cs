/*
 * Turns a file into erasure-coded shards with BackupPipeline, assigns them round-robin to peers
 * supplied by the GetBackupPeers callback, and stores each shard either in the local ShardStore or
 * over the peer transport, trying other peers when the assigned one fails. A single
 * PeerCircuitBreakerRegistry counts consecutive failures per peer across both storing and
 * restoring, and peers whose circuit is open are skipped. Restore reads shards from
 * caller-supplied locations until DataShards distinct shards are in hand, then hands them to
 * BackupPipeline. Progress is reported through the optional callbacks and Log, and GetBackupPeers
 * must be set before any shard is distributed.
 */
using System.Collections.Concurrent;
using System.Linq;
using Grass.Core.Interfaces;
using Grass.Core.Net;

namespace Grass.Core.Backup;

/// <summary>
/// Orchestrates marketplace backup: create shards and distribute to marketplace peers.
/// </summary>
public class BackupCoordinator
{
    private readonly IPeerTransport _transport;
    private readonly PeerConnectionService _peerConnection;
    private readonly ShardStore _localStore;
    /// <summary>
    /// The same master key derives per-file keys here and in RestoreBackup, so a restore needs the
    /// key used at backup time.
    /// </summary>
    private readonly byte[] _masterKey;
    private readonly string _localPeerId;
    private readonly PeerCircuitBreakerRegistry _circuitBreakers;
    private readonly RebalanceConfig _config;

    /// <summary>
    /// Arguments are file hash, shard index, the peer that ended up holding the shard (or the
    /// assigned peer on failure), and success.
    /// </summary>
    public Action<string, int, string, bool>? OnShardDistributed { get; set; }
    public Func<BackupDistributionResult, Task>? OnBackupComplete { get; set; }
    public Func<Task<List<PeerInfo>>>? GetBackupPeers { get; set; }
    /// <summary>
    /// Arguments are peer id, operation name, direction, success and error text; it fires only for
    /// remote transfers.
    /// </summary>
    public Action<string, string, string, bool, string?>? OnTransferAttempt { get; set; }
    public Action<string>? Log { get; set; }

    public PeerCircuitBreakerRegistry CircuitBreakers => _circuitBreakers;

    public BackupCoordinator(
        IPeerTransport transport,
        PeerConnectionService peerConnection,
        ShardStore localStore,
        byte[] masterKey,
        string localPeerId,
        PeerCircuitBreakerRegistry? circuitBreakers = null,
        RebalanceConfig? config = null)
    {
        _transport = transport;
        _peerConnection = peerConnection;
        _localStore = localStore;
        _masterKey = masterKey;
        _localPeerId = localPeerId;
        // The default registry opens a peer's circuit after 3 consecutive failures and keeps it
        // open for its default five-minute cooldown.
        _circuitBreakers = circuitBreakers ?? new PeerCircuitBreakerRegistry(failureThreshold: 3);
        _config = config ?? new RebalanceConfig();
    }

    /// <summary>
    /// Create backup shards and distribute them across marketplace peers.
    /// Returns distribution plan with success/failure per shard.
    /// </summary>
    public async Task<BackupDistributionResult> BackupAndDistributeAsync(
        byte[] fileData,
        string relativePath,
        long version,
        CancellationToken ct = default)
    {
        Log?.Invoke($"[Backup] Creating backup for {relativePath} ({fileData.Length} bytes, v{version})");

        // Create backup shards using full pipeline
        var backup = BackupPipeline.CreateBackup(fileData, _masterKey, relativePath, version, _localPeerId);

        // Get backup peers
        if (GetBackupPeers == null)
        {
            Log?.Invoke("[Backup] GetBackupPeers not configured — cannot distribute shards");
            // SuccessCount of zero makes IsRecoverable false, so OnBackupComplete is never called
            // on these early returns.
            return new BackupDistributionResult
            {
                FileHash = backup.FileHash,
                Metadata = backup.Metadata,
                Entries = [],
                SuccessCount = 0,
                TotalShards = ErasureCoding.TotalShards,
            };
        }

        List<PeerInfo> peers;
        try
        {
            peers = await GetBackupPeers();
        }
        catch (Exception ex)
        {
            // A throwing peer callback is turned into an empty result instead of propagating to
            // the caller.
            Log?.Invoke($"[Backup] GetBackupPeers failed: {ex.Message}");
            return new BackupDistributionResult
            {
                FileHash = backup.FileHash,
                Metadata = backup.Metadata,
                Entries = [],
                SuccessCount = 0,
                TotalShards = ErasureCoding.TotalShards,
            };
        }

        // FileHash is 64 lowercase hex characters from SHA-256, so slicing the first 8 cannot go
        // out of range.
        Log?.Invoke($"[Backup] {peers.Count} marketplace peer(s), hash={backup.FileHash[..8]}...");

        if (peers.Count == 0)
        {
            Log?.Invoke("[Backup] No marketplace peers available — cannot distribute shards");
            return new BackupDistributionResult
            {
                FileHash = backup.FileHash,
                Metadata = backup.Metadata,
                Entries = [],
                SuccessCount = 0,
                TotalShards = ErasureCoding.TotalShards,
            };
        }

        // Assign shards to peers
        var assignments = AssignShards(backup, peers);
        // "local" is the marker AssignShards emits when it has no peers; the local peer id also
        // counts when the node appears in its own peer list.
        var localCount = assignments.Count(a => a.PeerId == "local" || a.PeerId == _localPeerId);
        var remoteCount = assignments.Count - localCount;

        Log?.Invoke($"[Backup] Assigned {localCount} local, {remoteCount} remote shards");

        // Distribute shards
        var results = new List<ShardDistributionEntry>();
        // Shards go out one at a time, so a dead peer costs its full retry schedule per shard, for
        // example 1 s plus 3 s of backoff with defaults.
        foreach (var assignment in assignments)
        {
            // Cancelling between shards throws and discards the entries gathered so far.
            ct.ThrowIfCancellationRequested();

            var (success, peerId) = await DistributeShardWithRetryAsync(
                backup.FileHash, assignment.ShardIndex, backup.Shards[assignment.ShardIndex],
                assignment.PeerId, peers, ct);

            results.Add(new ShardDistributionEntry
            {
                ShardIndex = assignment.ShardIndex,
                PeerId = peerId,
                Success = success,
                ShardHash = backup.ShardHashes[assignment.ShardIndex],
            });

            // When a fallback peer accepted the shard, its id is reported here, not the assigned
            // one.
            OnShardDistributed?.Invoke(backup.FileHash, assignment.ShardIndex, peerId, success);
        }

        // Compute distribution result
        var distResult = new BackupDistributionResult
        {
            FileHash = backup.FileHash,
            Metadata = backup.Metadata,
            Entries = results,
            SuccessCount = results.Count(e => e.Success),
            TotalShards = ErasureCoding.TotalShards,
        };

        // Recoverable means at least DataShards (8) of the 16 shards were stored.
        Log?.Invoke($"[Backup] Distribution complete: {distResult.SuccessCount}/{distResult.TotalShards} shards stored, recoverable={distResult.IsRecoverable}");

        // Publish backup metadata when recoverable
        if (distResult.IsRecoverable && OnBackupComplete != null)
        {
            // The callback only runs for recoverable backups, and its exceptions do not change the
            // returned result.
            try { await OnBackupComplete(distResult); } catch { /* non-fatal */ }
        }

        return distResult;
    }

    /// <summary>
    /// Distribute a shard to its assigned peer with retry and circuit breaker support.
    /// Falls back to any available peer on failure.
    /// </summary>
    private async Task<(bool Success, string StoredPeerId)> DistributeShardWithRetryAsync(
        string fileHash, int shardIndex, byte[] shardData,
        string primaryPeerId, IReadOnlyList<PeerInfo> allPeers, CancellationToken ct)
    {
        // Try primary peer (local or assigned remote)
        if (primaryPeerId == _localPeerId || primaryPeerId == "local")
        {
            // A local write is treated as success; an exception from StoreAsync escapes the whole
            // backup call.
            await _localStore.StoreAsync(fileHash, shardIndex, shardData);
            return (true, primaryPeerId);
        }

        var ok = await TryStoreWithRetryAsync(fileHash, shardIndex, shardData, primaryPeerId, ct);
        if (ok)
            return (true, primaryPeerId);

        // Primary failed — try other peers
        var triedPeers = new HashSet<string> { primaryPeerId };
        foreach (var peer in allPeers)
        {
            if (triedPeers.Contains(peer.PeerId) || !_circuitBreakers.AllowRequest(peer.PeerId))
                continue;

            triedPeers.Add(peer.PeerId);
            var fallbackOk = await TryStoreWithRetryAsync(fileHash, shardIndex, shardData, peer.PeerId, ct);
            if (fallbackOk)
                return (true, peer.PeerId);
        }

        Log?.Invoke($"[Backup] Shard {shardIndex} failed (all peers unreachable)");
        // On total failure the entry keeps the intended peer id so callers can see where the shard
        // was meant to go.
        return (false, primaryPeerId);
    }

    /// <summary>
    /// Attempt to store a shard on a specific peer with exponential backoff retries.
    /// </summary>
    private async Task<bool> TryStoreWithRetryAsync(
        string fileHash, int shardIndex, byte[] shardData, string peerId, CancellationToken ct)
    {
        // An open circuit rejects the peer before any endpoint lookup or network call.
        if (!_circuitBreakers.AllowRequest(peerId))
        {
            Log?.Invoke($"[Backup] Shard {shardIndex} skipped peer {peerId[..Math.Min(8, peerId.Length)]}... (circuit open)");
            return false;
        }

        // Having no known endpoint counts as one failure toward opening the circuit.
        var endpoint = await _peerConnection.GetBestEndpointAsync(peerId);
        if (endpoint == null)
        {
            Log?.Invoke($"[Backup] Shard {shardIndex} skipped peer {peerId[..Math.Min(8, peerId.Length)]}... (no endpoint)");
            _circuitBreakers.RecordFailure(peerId);
            return false;
        }

        // The transport addresses a shard store as "peerId@endpoint".
        var transportEndpoint = $"{peerId}@{endpoint}";

        // Each attempt that returns false or throws records one failure; with default threshold 3
        // and 3 attempts, a fresh peer's circuit opens on the third failure, while a peer already
        // at 2 failures from earlier shards opens on the first.
        for (var attempt = 0; attempt < _config.MaxRetryAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                var stored = await _transport.StoreShardAsync(transportEndpoint, fileHash, shardIndex, ErasureCoding.TotalShards, shardData, ct);
                if (stored)
                {
                    _circuitBreakers.RecordSuccess(peerId);
                    OnTransferAttempt?.Invoke(peerId, "shard-store", "outbound", true, null);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke($"[Backup] Shard {shardIndex} attempt {attempt + 1} failed for {peerId[..Math.Min(8, peerId.Length)]}...: {ex.Message}");
            }

            _circuitBreakers.RecordFailure(peerId);

            // Stops retrying the moment the circuit opens, skipping the remaining backoff.
            if (!_circuitBreakers.AllowRequest(peerId))
                return false;

            // No delay follows the last attempt.
            if (attempt < _config.MaxRetryAttempts - 1)
            {
                await Task.Delay(GetBackoffDelay(attempt), ct);
            }
        }

        // Reached only when every attempt ran without the circuit opening in between.
        OnTransferAttempt?.Invoke(peerId, "shard-store", "outbound", false, "all retries exhausted");
        return false;
    }

    internal TimeSpan GetBackoffDelay(int attempt)
    {
        // With the default 1 s base, attempts 0, 1 and 2 give 1 s, 3 s and 9 s.
        var multiplier = Math.Pow(3, attempt);
        return TimeSpan.FromMilliseconds(_config.RetryBaseDelay.TotalMilliseconds * multiplier);
    }

    /// <summary>
    /// Reconstruct a file from shards fetched from marketplace peers.
    /// </summary>
    public async Task<byte[]> RestoreFromPeersAsync(
        string fileHash,
        IReadOnlyList<(string PeerId, int ShardIndex)> shardLocations,
        CancellationToken ct = default)
    {
        // Missing indexes stay null, matching the 16-slot array RestoreBackup expects.
        var shards = new byte[ErasureCoding.TotalShards][];
        var collected = 0;

        foreach (var (peerId, shardIndex) in shardLocations)
        {
            // Once 8 shards are collected, remaining locations are never contacted.
            if (collected >= ErasureCoding.DataShards)
                break; // Early termination

            ct.ThrowIfCancellationRequested();

            // An index already filled is skipped, but an index whose earlier location failed is
            // still tried at a later location.
            if (shardIndex < 0 || shardIndex >= ErasureCoding.TotalShards || shards[shardIndex] != null)
                continue;

            byte[]? shardData = null;

            // Only an exact match with the local peer id reads the local store; any other id goes
            // through the remote branch.
            if (peerId == _localPeerId)
            {
                shardData = await _localStore.RetrieveAsync(fileHash, shardIndex);
            }
            else
            {
                if (!_circuitBreakers.AllowRequest(peerId))
                    continue;

                var endpoint = await _peerConnection.GetBestEndpointAsync(peerId);
                // A peer without an endpoint is skipped without recording a failure.
                if (endpoint != null)
                {
                    try
                    {
                        // Like storing, retrieval joins the peer id so that only that peer may
                        // answer; each location is tried only once.
                        shardData = await _transport.RetrieveShardAsync($"{peerId}@{endpoint}", fileHash, shardIndex, ct);
                        // Any call that returns without throwing counts as success for the
                        // breaker, even when it yields null, which then adds no shard.
                        _circuitBreakers.RecordSuccess(peerId);
                        OnTransferAttempt?.Invoke(peerId, "shard-retrieve", "outbound", true, null);
                    }
                    catch (Exception ex)
                    {
                        _circuitBreakers.RecordFailure(peerId);
                        OnTransferAttempt?.Invoke(peerId, "shard-retrieve", "outbound", false, ex.Message);
                    }
                }
            }

            if (shardData != null)
            {
                shards[shardIndex] = shardData;
                collected++;
            }
        }

        // For example, 7 collected shards fail here before decoding is attempted.
        if (collected < ErasureCoding.DataShards)
            throw new InvalidOperationException($"Could only collect {collected} shards, need {ErasureCoding.DataShards}");

        // RestoreBackup decrypts and checks the SHA-256 of the result, so it can still throw.
        return BackupPipeline.RestoreBackup(shards, _masterKey);
    }

    /// <summary>
    /// Maps backup shards to available peers using round-robin.
    /// </summary>
    internal static List<ShardAssignmentEntry> AssignShards(
        BackupPipeline.BackupResult backup,
        IReadOnlyList<PeerInfo> onlinePeers)
    {
        var assignments = new List<ShardAssignmentEntry>();

        // With no peers, all 16 shards map to the "local" marker.
        if (onlinePeers.Count == 0)
        {
            for (var i = 0; i < ErasureCoding.TotalShards; i++)
                assignments.Add(new ShardAssignmentEntry { ShardIndex = i, PeerId = "local" });
            return assignments;
        }

        for (var i = 0; i < ErasureCoding.TotalShards; i++)
        {
            // With 3 peers, shards 0, 3, 6… go to the first peer, giving counts of 6, 5 and 5;
            // with more than 16 peers, only the first 16 receive shards.
            var peer = onlinePeers[i % onlinePeers.Count];
            assignments.Add(new ShardAssignmentEntry { ShardIndex = i, PeerId = peer.PeerId });
        }

        return assignments;
    }
}
