using System.Security.Cryptography;
using Grass.Core.Interfaces;
using Grass.Core.Net;

namespace Grass.Core.Backup;

/// <summary>
/// Background service that detects under-replicated files (replica count below
/// threshold) and re-distributes missing shards by re-encoding from available shards.
/// Runs on a configurable timer.
/// </summary>
public class RebalanceService : IDisposable
{
    private readonly IPeerTransport _transport;
    private readonly PeerConnectionService _peerConnection;
    private readonly ShardStore _localStore;
    private readonly byte[] _masterKey;
    private readonly string _localPeerId;
    private readonly IShardRepository _shardRepo;
    private readonly PeerCircuitBreakerRegistry _circuitBreakers;
    private readonly RebalanceConfig _config;

    private Timer? _timer;
    private bool _isRunning;
    private readonly object _lock = new();

    /// <summary>
    /// Raised when a cycle completes.
    /// </summary>
    public event Action<RebalanceCycleResult>? CycleCompleted;

    /// <summary>
    /// Optional callback invoked after a cycle completes with ShardsRepaired > 0.
    /// Use this for "enqueue index after N repairs" style integrations.
    /// </summary>
    public Func<RebalanceCycleResult, Task>? OnCycleComplete { get; set; }

    /// <summary>
    /// Called after computing SHA256 hash of a downloaded shard, comparing against
    /// the shard_records.shard_hash. If hash mismatch, the shard is discarded and
    /// this callback is invoked with the peer, file hash and shard index.
    /// </summary>
    public Action<string, string, int>? OnShardHashMismatch { get; set; }

    public RebalanceService(
        IPeerTransport transport,
        PeerConnectionService peerConnection,
        ShardStore localStore,
        byte[] masterKey,
        string localPeerId,
        IShardRepository shardRepo,
        PeerCircuitBreakerRegistry? circuitBreakers = null,
        RebalanceConfig? config = null)
    {
        _transport = transport;
        _peerConnection = peerConnection;
        _localStore = localStore;
        _masterKey = masterKey;
        _localPeerId = localPeerId;
        _shardRepo = shardRepo;
        _circuitBreakers = circuitBreakers ?? new PeerCircuitBreakerRegistry();
        _config = config ?? new RebalanceConfig();
    }

    /// <summary>Start the periodic rebalance loop.</summary>
    public void Start()
    {
        // The timer callback discards the task, so exceptions never surface here; RunCycleAsync
        // catches its own errors and reports them through the result instead.
        _timer = new Timer(_ => _ = RunCycleAsync(), null, _config.CheckInterval, _config.CheckInterval);
    }

    /// <summary>Stop the periodic rebalance loop.</summary>
    public void Stop()
    {
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Run a single health check cycle: detect under-replicated files,
    /// repair each with re-encoding, then rebalance backed-up files.
    /// </summary>
    public async Task<RebalanceCycleResult> RunCycleAsync(CancellationToken ct = default)
    {
        // The flag is checked and set under the lock so a timer tick that fires while a cycle is
        // still awaiting returns Skipped instead of running a second cycle over the same records.
        lock (_lock)
        {
            if (_isRunning)
                return RebalanceCycleResult.Skipped();
            _isRunning = true;
        }

        var result = new RebalanceCycleResult();

        try
        {
            var underReplicated = await _shardRepo.GetUnderReplicatedFilesAsync(_config.RepairThreshold);
            result.UnderReplicatedCount = underReplicated.Count;

            var onlinePeers = _peerConnection.GetDiscoveredPeers()
                .Where(p => _peerConnection.IsPeerOnline(p.PeerId) && _circuitBreakers.AllowRequest(p.PeerId))
                .ToList();

            int totalHealed = 0;
            foreach (var fileHash in underReplicated)
            {
                // BatchSize caps shard operations per cycle, counting failed placements as well as
                // repaired ones, so one cycle can go past the cap by one file's worth of shards
                // before stopping.
                if (totalHealed >= _config.BatchSize) break;
                ct.ThrowIfCancellationRequested();

                var repair = await RepairFileAsync(fileHash, onlinePeers, ct);

                result.FilesProcessed++;
                result.ShardsRepaired += repair.ShardsRepaired;
                result.ShardsFailed += repair.ShardsFailed;
                totalHealed += repair.ShardsRepaired + repair.ShardsFailed;

                if (repair.InsufficientShards)
                    result.InsufficientShardsCount++;
            }

            // Phase 2: Proactive rebalancing — move excess shards from overloaded peers
            // to under-loaded peers.
            var allBackedUpFileHashes = await _shardRepo.GetAllBackedUpFileHashesAsync();
            foreach (var fileHash in allBackedUpFileHashes)
            {
                // The same budget is shared with the rebalancing phase, so a cycle that used it
                // all on repairs moves nothing.
                if (totalHealed >= _config.BatchSize) break;
                ct.ThrowIfCancellationRequested();
                var moved = await ProactiveRebalanceAsync(fileHash, ct);
                if (moved > 0) { result.ShardsRepaired += moved; totalHealed += moved; }
            }

            // Healthy means nothing was repaired or moved; failed shards without any success still
            // count as Healthy here.
            result.Status = result.ShardsRepaired > 0
                ? (result.ShardsFailed > 0 ? RebalanceStatus.CompletedWithErrors : RebalanceStatus.Success)
                : RebalanceStatus.Healthy;
        }
        catch (OperationCanceledException)
        {
            result.Status = RebalanceStatus.Cancelled;
        }
        catch (Exception ex)
        {
            result.Status = RebalanceStatus.Error;
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            // The running flag is cleared before listeners are notified, so a handler may start
            // the next cycle itself.
            lock (_lock) _isRunning = false;
            CycleCompleted?.Invoke(result);

            if (result.ShardsRepaired > 0 && OnCycleComplete is not null)
            {
                // Errors from the callback are swallowed so they cannot replace the finished
                // result or fail the cycle.
                try { await OnCycleComplete(result); }
                catch { }
            }
        }

        return result;
    }

    /// <summary>
    /// Repair a single under-replicated file: gather available shards,
    /// decode, re-encode missing shards, and redistribute.
    /// </summary>
    internal async Task<FileRepairResult> RepairFileAsync(
        string fileHash,
        IReadOnlyList<PeerInfo> onlinePeers,
        CancellationToken ct)
    {
        var result = new FileRepairResult { FileHash = fileHash };

        // Find which shards are stored and available
        var allShards = await _shardRepo.GetShardsForFileAsync(fileHash);
        var storedShards = allShards.Where(s => s.Status == "stored" || s.Status == "verified").ToList();

        // With fewer than DataShards records the file cannot be decoded at all, so no download is
        // attempted.
        if (storedShards.Count < ErasureCoding.DataShards)
        {
            result.InsufficientShards = true;
            return result;
        }

        // Determine which shard indices are present vs missing (0–15)
        var presentIndices = new HashSet<int>(storedShards.Select(s => s.ShardIndex));
        var missingIndices = Enumerable.Range(0, ErasureCoding.TotalShards)
            .Where(i => !presentIndices.Contains(i))
            .ToList();

        // Records may exist for every index, some held by more than one peer, so nothing is
        // missing even though the repository flagged the file.
        if (missingIndices.Count == 0) return result;

        // For each missing shard index, we need 8+ available shards to reconstruct.
        // Download the available shards (up to 8 needed for decode, but all available used).
        var downloadedShards = new byte[ErasureCoding.TotalShards][];
        int downloadCount = 0;

        foreach (var shardRecord in storedShards)
        {
            ct.ThrowIfCancellationRequested();

            byte[]? shardData = null;

            if (shardRecord.PeerId == _localPeerId)
            {
                shardData = await _localStore.RetrieveAsync(fileHash, shardRecord.ShardIndex);
            }
            else
            {
                if (!_circuitBreakers.AllowRequest(shardRecord.PeerId))
                    continue;

                var ep = await _peerConnection.GetBestEndpointAsync(shardRecord.PeerId);
                if (ep is not null)
                {
                    try
                    {
                        shardData = await _transport.RetrieveShardAsync(ep, fileHash, shardRecord.ShardIndex, ct);
                        _circuitBreakers.RecordSuccess(shardRecord.PeerId);
                    }
                    catch
                    {
                        _circuitBreakers.RecordFailure(shardRecord.PeerId);
                    }
                }
            }

            // Validate downloaded shard hash against metadata
            if (shardData is not null && shardRecord.ShardHash is not null)
            {
                var actualHash = Convert.ToHexString(SHA256.HashData(shardData)).ToLowerInvariant();
                if (actualHash != shardRecord.ShardHash)
                {
                    shardData = null; // discard corrupted shard
                    OnShardHashMismatch?.Invoke(shardRecord.PeerId, fileHash, shardRecord.ShardIndex);
                }
            }

            if (shardData is not null)
            {
                // If two records share an index, the later successful fetch replaces the earlier
                // one, and only the first counts, so the count is of distinct slots filled.
                if (downloadedShards[shardRecord.ShardIndex] is null) downloadCount++;
                downloadedShards[shardRecord.ShardIndex] = shardData;
            }
        }

        // Records can list 8 or more stored shards while fewer actually arrive after breaker
        // skips, fetch errors and hash mismatches, so the count is checked again on real bytes.
        if (downloadCount < ErasureCoding.DataShards)
        {
            result.InsufficientShards = true;
            return result;
        }

        // Extract metadata from any downloaded shard to recover original file info,
        // and keep the payload of each shard for decoding
        ShardMetadata? metadata = null;
        var payloads = new byte[ErasureCoding.TotalShards][];
        for (int i = 0; i < ErasureCoding.TotalShards; i++)
        {
            if (downloadedShards[i] is not null)
            {
                var (meta, payload) = ShardMetadata.ExtractFromShard(downloadedShards[i]);
                // Only the first shard's header is kept as the source of file-level fields; later
                // headers are not compared with it.
                if (metadata is null) metadata = meta;
                payloads[i] = payload;
            }
        }

        if (metadata is null)
        {
            result.InsufficientShards = true;
            return result;
        }

        // Decode: reconstruct data shards from any 8 available.
        // RS decode expects 16 shards ordered 0–15 where missing ones are null,
        // NOT 8 consecutive data + 8 consecutive parity ordered consecutively.
        int shardSize = payloads.First(s => s is not null)!.Length;
        var availabilityFlags = new bool[ErasureCoding.TotalShards];
        var rsShards = new byte[ErasureCoding.TotalShards][];
        for (int i = 0; i < ErasureCoding.TotalShards; i++)
        {
            rsShards[i] = payloads[i] ?? new byte[shardSize];
            availabilityFlags[i] = payloads[i] is not null;
        }

        // The 8 data plus 8 parity layout here must match ErasureCoding, since indices 0 to
        // TotalShards-1 are used as codec slot positions; any 8 present slots are enough to
        // rebuild the rest.
        var rs = ReedSolomon.NET.ReedSolomon.Create(ErasureCoding.DataShards, ErasureCoding.ParityShards);
        // DecodeMissing fills every slot whose flag is false in place, parity included, so
        // rsShards[missingIdx] below holds the rebuilt bytes for any missing index; present slots
        // are left as fetched.
        rs.DecodeMissing(rsShards, availabilityFlags, 0, shardSize);

        // Re-encode missing shards and redistribute
        int off = 0;
        foreach (int missingIdx in missingIndices)
        {
            ct.ThrowIfCancellationRequested();

            var newMetadata = new ShardMetadata
            {
                RelativePath = metadata.RelativePath,
                FileHash = metadata.FileHash,
                OriginalSize = metadata.OriginalSize,
                CompressedSize = metadata.CompressedSize,
                EncryptedSize = metadata.EncryptedSize,
                ShardIndex = missingIdx,
                TotalShards = metadata.TotalShards,
                ShardSize = rsShards[missingIdx].Length,
                Version = metadata.Version,
                PeerId = _localPeerId,
                CreatedUtc = DateTime.UtcNow,
            };

            var shardData = ShardMetadata.PrependToShard(newMetadata, rsShards[missingIdx]);
            // The hash covers the header and payload together, the same bytes sent to the peer, so
            // later fetches of this shard validate against it.
            var shardHash = Convert.ToHexString(SHA256.HashData(shardData)).ToLowerInvariant();

            // Try to place on a different peer (round-robin across online peers with CB)
            bool placed = false;
            // Each online peer is tried at most once per missing shard; with an empty list the
            // loop does not run and the shard goes straight to local storage.
            for (int attempt = 0; attempt < onlinePeers.Count && !placed; attempt++)
            {
                // Starting each missing shard one peer further along spreads the rebuilt shards
                // over different peers; with 3 online peers and missing indices 4, 9, 12 the first
                // tries go to peers 0, 1, 2.
                var targetPeer = onlinePeers[(off + attempt) % onlinePeers.Count];
                if (!_circuitBreakers.AllowRequest(targetPeer.PeerId)) continue;

                var endpoint = await _peerConnection.GetBestEndpointAsync(targetPeer.PeerId);
                if (endpoint is null) continue;

                try
                {
                    var success = await _transport.StoreShardAsync(
                        endpoint, fileHash, missingIdx, ErasureCoding.TotalShards, shardData, ct);
                    if (success)
                    {
                        _circuitBreakers.RecordSuccess(targetPeer.PeerId);
                        await _shardRepo.RecordShardAsync(fileHash, missingIdx, targetPeer.PeerId, shardData.Length, shardHash);
                        result.ShardsRepaired++;
                        placed = true;
                    }
                    else
                    {
                        _circuitBreakers.RecordFailure(targetPeer.PeerId);
                    }
                }
                catch
                {
                    _circuitBreakers.RecordFailure(targetPeer.PeerId);
                }
            }

            // Fallback path: if no peers available, store locally so shard isn't lost
            if (!placed)
            {
                await _localStore.StoreAsync(fileHash, missingIdx, shardData);
                await _shardRepo.RecordShardAsync(fileHash, missingIdx, _localPeerId, shardData.Length, shardHash);
                result.ShardsRepaired++;
            }

            off++;
        }

        return result;
    }

    /// <summary>
    /// Check if replicant peers hold more shards than the optimal share,
    /// and if so, move excess shards to under-loaded peers.
    /// </summary>
    public async Task<int> ProactiveRebalanceAsync(string fileHash, CancellationToken ct = default)
    {
        var allShards = await _shardRepo.GetShardsForFileAsync(fileHash);
        var onlinePeers = _peerConnection.GetDiscoveredPeers()
            .Where(p => _peerConnection.IsPeerOnline(p.PeerId) && _circuitBreakers.AllowRequest(p.PeerId))
            .ToList();

        // With one or no usable peers there is nowhere to move shards.
        if (onlinePeers.Count <= 1) return 0;

        var peerCounts = allShards
            .Where(s => s.Status == "stored" || s.Status == "verified")
            .GroupBy(s => s.PeerId)
            .ToDictionary(g => g.Key, g => g.Count());

        // The fair share uses every record, whatever its status, divided by online peers and
        // rounded up; 16 records over 3 peers gives 6.
        var targetPerPeer = (int)Math.Ceiling((double)allShards.Count / onlinePeers.Count);
        int movedCount = 0;

        var overloadedPeers = new List<(string peerId, int fromIdx, string? shardHash)>();
        foreach (var (peerId, count) in peerCounts)
        {
            if (count > targetPerPeer)
            {
                var excess = count - targetPerPeer;
                // Only the count above the fair share is taken from a peer, in repository order.
                var excessShards = allShards
                    .Where(s => s.PeerId == peerId && (s.Status == "stored" || s.Status == "verified"))
                    .Take(excess);

                foreach (var shard in excessShards)
                {
                    overloadedPeers.Add((peerId, shard.ShardIndex, shard.ShardHash));
                }
            }
        }

        var underLoaded = onlinePeers
            .Where(p => !peerCounts.ContainsKey(p.PeerId) || peerCounts[p.PeerId] < targetPerPeer)
            .ToList();

        int targetIdx = 0;
        foreach (var (fromPeerId, shardIdx, expectedHash) in overloadedPeers)
        {
            // Each successful move uses up one target, so at most one shard lands on each
            // under-loaded peer per call.
            if (targetIdx >= underLoaded.Count) break;
            ct.ThrowIfCancellationRequested();

            var targetPeer = underLoaded[targetIdx];

            byte[]? shardData = null;
            if (fromPeerId == _localPeerId)
            {
                shardData = await _localStore.RetrieveAsync(fileHash, shardIdx);
            }
            else
            {
                var ep = await _peerConnection.GetBestEndpointAsync(fromPeerId);
                if (ep is not null)
                {
                    try { shardData = await _transport.RetrieveShardAsync(ep, fileHash, shardIdx, ct); }
                    catch { }
                }
            }

            // Validate fetched shard hash against metadata before moving it
            if (shardData is not null && expectedHash is not null)
            {
                var actualHash = Convert.ToHexString(SHA256.HashData(shardData)).ToLowerInvariant();
                if (actualHash != expectedHash)
                {
                    shardData = null; // discard corrupted shard
                    OnShardHashMismatch?.Invoke(fromPeerId, fileHash, shardIdx);
                }
            }

            if (shardData is not null)
            {
                var targetEp = await _peerConnection.GetBestEndpointAsync(targetPeer.PeerId);
                if (targetEp is not null)
                {
                    try
                    {
                        var stored = await _transport.StoreShardAsync(targetEp, fileHash, shardIdx, ErasureCoding.TotalShards, shardData, ct);
                        if (stored)
                        {
                            // The new copy is recorded before the old assignment is removed, so a
                            // failure between the two leaves an extra record rather than a lost
                            // one.
                            await _shardRepo.RecordShardAsync(fileHash, shardIdx, targetPeer.PeerId, shardData.Length, expectedHash);
                            await _shardRepo.RemoveShardAssignmentAsync(fileHash, shardIdx, fromPeerId);
                            movedCount++;
                            targetIdx++;
                        }
                    }
                    catch { }
                    finally { shardData = null; }
                }
            }
        }

        return movedCount;
    }

    /// <summary>
    /// Remove excess replicas: for every shard index held by more than one peer,
    /// keep a single replica (preferring a verified one) and drop the rest to reclaim space.
    /// </summary>
    public async Task<int> PruneSurplusAsync(string fileHash, CancellationToken ct = default)
    {
        var allShards = await _shardRepo.GetShardsForFileAsync(fileHash);
        int pruned = 0;

        var byShardIndex = allShards
            .Where(s => s.Status == "stored" || s.Status == "verified")
            .GroupBy(s => s.ShardIndex);

        foreach (var group in byShardIndex)
        {
            // Verified replicas sort first, so the one kept is verified whenever any is; among
            // equals the repository order decides.
            var replicas = group.OrderByDescending(s => s.Status == "verified" ? 1 : 0).ToList();
            if (replicas.Count > 1)
            {
                foreach (var extra in replicas.Skip(1))
                {
                    // Only the assignment record is removed; no request is sent to the peer
                    // holding the bytes.
                    await _shardRepo.RemoveShardAssignmentAsync(extra.FileHash, extra.ShardIndex, extra.PeerId);
                    pruned++;
                }
            }
        }

        return pruned;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        GC.SuppressFinalize(this);
    }
}
