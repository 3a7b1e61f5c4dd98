/*
 * Starts one owner node and three host nodes, makes the owner's peer list know the hosts'
 * endpoints directly, and backs 30,000 random bytes up as 16 shards spread over the hosts. The
 * tests then restore with a host stopped, repair a host's lost shards and prune a surplus copy,
 * check that duplicate records of a shard count once and moved shards keep their hash, and delete
 * a stale shard from its holder. Shard records live in the owner's database, read and written
 * through ShardManager and ShardRepositoryAdapter.
 */
using System.Security.Cryptography;
using Grass.Core.Backup;
using Grass.Core.Net;
using Grass.Data.Managers;
using Grass.SyncEngine;

namespace Grass.Tests;

/// <summary>An owner backing a file up to three peer hosts, then repairing and cleaning it.</summary>
public class BackupOverPeersTests : IAsyncLifetime
{
    /// <summary>
    /// A new random key and file per test instance, so no test can pass on data left by another.
    /// </summary>
    private readonly byte[] _masterKey = RandomNumberGenerator.GetBytes(32);
    private readonly byte[] _file = RandomNumberGenerator.GetBytes(30_000);
    private PeerNode _owner = null!;
    private PeerNode[] _hosts = null!;
    private PeerConnectionService _peers = null!;

    public async Task InitializeAsync()
    {
        _owner = await PeerNode.StartAsync();
        _hosts = await Task.WhenAll(PeerNode.StartAsync(), PeerNode.StartAsync(), PeerNode.StartAsync());
        // Hosts are added by OnPeerDiscovered with their endpoints, so the owner needs no
        // discovery traffic to reach them.
        _peers = new PeerConnectionService(_owner.Identity.PeerId);
        foreach (var host in _hosts)
            _peers.OnPeerDiscovered(host.Identity.PeerId, host.Endpoint);
    }

    public async Task DisposeAsync()
    {
        foreach (var node in _hosts.Append(_owner))
            await node.DisposeAsync();
    }

    private async Task<BackupDistributionResult> BackUpAsync(BackupCoordinator coordinator)
    {
        // Set before every backup so the coordinator picks its targets from the three discovered
        // hosts.
        coordinator.GetBackupPeers = () => Task.FromResult(_peers.GetDiscoveredPeers());
        return await coordinator.BackupAndDistributeAsync(_file, "docs/report.pdf", 1);
    }

    [Fact]
    public async Task BackupSpreadsOverPeersAndRestoresWithOneOffline()
    {
        var coordinator = new BackupCoordinator(_owner.Transport, _peers, _owner.Store, _masterKey, _owner.Identity.PeerId);
        var result = await BackUpAsync(coordinator);

        Assert.Equal(16, result.SuccessCount);
        // Sixteen shards do not divide evenly over three hosts, so the first holds one more: 6, 5
        // and 5.
        Assert.Equal([6, 5, 5], _hosts.Select(h => h.Store.GetStoredShardIndices(result.FileHash).Count()));

        // Losing the first host removes 6 of 16 shards; the restore must still succeed from the
        // remaining 10.
        await _hosts[0].Host.StopAsync();
        var locations = result.Entries.Select(e => (e.PeerId, e.ShardIndex)).ToList();
        Assert.Equal(_file, await coordinator.RestoreFromPeersAsync(result.FileHash, locations));
    }

    [Fact]
    public async Task RebalanceRepairsShardsAHostLostAndPrunesSurplus()
    {
        var result = await BackUpAsync(new BackupCoordinator(_owner.Transport, _peers, _owner.Store, _masterKey, _owner.Identity.PeerId));
        var shards = new ShardManager(_owner.Temp.Db);
        var repo = new ShardRepositoryAdapter(shards);
        // Copies the backup's placements into the owner's database, hashes included, since
        // rebalancing works from these records.
        foreach (var entry in result.Entries)
            await repo.RecordShardAsync(result.FileHash, entry.ShardIndex, entry.PeerId, 100, entry.ShardHash);

        var lost = _hosts[0];
        // ToList snapshots the indices before removal, so the host's store is not changed while
        // being enumerated.
        foreach (var index in lost.Store.GetStoredShardIndices(result.FileHash).ToList())
            lost.Store.RemoveShard(result.FileHash, index);
        // Without this the records still claim the shards are stored and the rebalance would find
        // nothing under-replicated.
        await shards.MarkPeerShardsLostAsync(lost.Identity.PeerId);

        var rebalance = new RebalanceService(_owner.Transport, _peers, _owner.Store, _masterKey, _owner.Identity.PeerId, repo);
        var cycle = await rebalance.RunCycleAsync();

        // One file was under-replicated and its six repaired shards are exactly those the lost
        // host held.
        Assert.Equal((RebalanceStatus.Success, 1, 6), (cycle.Status, cycle.UnderReplicatedCount, cycle.ShardsRepaired));
        Assert.Empty(await shards.GetUnderReplicatedFilesAsync(13));
        var stored = (await repo.GetShardsForFileAsync(result.FileHash)).Where(s => s.Status == "stored").ToList();
        // One slot per shard index; indices with no stored record stay null, as RestoreBackup
        // receives missing shards.
        var fetched = new byte[]?[16];
        foreach (var s in stored)
            fetched[s.ShardIndex] = await _hosts.Single(h => h.Identity.PeerId == s.PeerId).Store.RetrieveAsync(result.FileHash, s.ShardIndex);
        Assert.Equal(_file, BackupPipeline.RestoreBackup(fetched, _masterKey));

        var extra = stored[0];
        var other = _hosts.First(h => h.Identity.PeerId != extra.PeerId).Identity.PeerId;
        // A second stored record for a shard already held elsewhere makes that index surplus; no
        // data is copied to that host.
        await repo.RecordShardAsync(result.FileHash, extra.ShardIndex, other, 100);
        Assert.Equal(1, await rebalance.PruneSurplusAsync(result.FileHash));
        // After pruning exactly one stored record is left for that index.
        Assert.Single(await repo.GetShardsForFileAsync(result.FileHash), s => s.ShardIndex == extra.ShardIndex && s.Status == "stored");
    }

    [Fact]
    public async Task RebalanceCountsEachShardOnceAndMovedShardsKeepTheirHash()
    {
        var result = await BackUpAsync(new BackupCoordinator(_owner.Transport, _peers, _owner.Store, _masterKey, _owner.Identity.PeerId));
        var repo = new ShardRepositoryAdapter(new ShardManager(_owner.Temp.Db));
        var rebalance = new RebalanceService(_owner.Transport, _peers, _owner.Store, _masterKey, _owner.Identity.PeerId, repo);
        PeerNode HolderOf(ShardDistributionEntry e) => _hosts.Single(h => h.Identity.PeerId == e.PeerId);

        // Seven shards, one of them also kept by the owner: eight fetches, seven shards.
        var seven = result.Entries.Take(7).ToList();
        foreach (var entry in seven)
            await repo.RecordShardAsync(result.FileHash, entry.ShardIndex, entry.PeerId, 100, entry.ShardHash);
        // The owner takes a copy of the first shard from its holder and records it, giving eight
        // records over seven distinct indices.
        await _owner.Store.StoreAsync(result.FileHash, seven[0].ShardIndex, (await HolderOf(seven[0]).Store.RetrieveAsync(result.FileHash, seven[0].ShardIndex))!);
        await repo.RecordShardAsync(result.FileHash, seven[0].ShardIndex, _owner.Identity.PeerId, 100, seven[0].ShardHash);
        var cycle = await rebalance.RunCycleAsync();
        // Counted once per index, the file has seven shards, which the cycle reports as one file
        // with insufficient shards while the status stays Healthy.
        Assert.Equal((RebalanceStatus.Healthy, 1), (cycle.Status, cycle.InsufficientShardsCount));

        // Every shard on the first host: two move, and their new records keep the hash.
        var file = "moved";
        // Copies all sixteen shards onto the first host under the new name "moved" and records
        // them there with their hashes.
        foreach (var entry in result.Entries)
        {
            await _hosts[0].Store.StoreAsync(file, entry.ShardIndex, (await HolderOf(entry).Store.RetrieveAsync(result.FileHash, entry.ShardIndex))!);
            await repo.RecordShardAsync(file, entry.ShardIndex, _hosts[0].Identity.PeerId, 100, entry.ShardHash);
        }
        // Two of the sixteen shards move off the crowded host.
        Assert.Equal(2, await rebalance.ProactiveRebalanceAsync(file));
        // Covers the records written for the moved shards too, not just those recorded above.
        Assert.All(await repo.GetShardsForFileAsync(file), s => Assert.NotNull(s.ShardHash));
    }

    [Fact]
    public async Task CleanupDeletesStaleShardsFromThePeerHoldingThem()
    {
        var holder = _hosts[1];
        // Three bytes stand directly in host storage as shard 4, with a matching record assigned
        // and marked stale below.
        await holder.Store.StoreAsync("old", 4, [1, 2, 3]);
        var shards = new ShardManager(_owner.Temp.Db);
        await shards.AssignShardAsync("old", 4, holder.Identity.PeerId, 3);
        await shards.MarkStaleAsync("old", 4, holder.Identity.PeerId);
        // Moves stale_at back 40 days so the record counts as old enough for cleanup to act on.
        await _owner.Temp.AgeAsync("backup_shards", "stale_at", TimeSpan.FromDays(40));

        var reported = new List<string>();
        var history = new VersionHistoryManager(_owner.Temp.Db, Path.Combine(_owner.Temp.Dir, "history"), _owner.SyncRoot);
        var trash = new TrashManager(_owner.Temp.Db, Path.Combine(_owner.Temp.Dir, "trash"), _owner.SyncRoot);
        // ResolvePeerEndpoint is synchronous, so it blocks on the async endpoint lookup and gives
        // "id@endpoint", or null when no endpoint is known.
        using var cleanup = new CleanupService(history, trash)
        {
            ShardManager = shards,
            PeerTransport = _owner.Transport,
            ResolvePeerEndpoint = id => _peers.GetBestEndpointAsync(id).GetAwaiter().GetResult() is { } ep ? $"{id}@{ep}" : null,
            OnStaleShardsDeleted = deleted =>
            {
                // Each deleted shard is reported as hash/index, which the last assertion compares.
                reported.AddRange(deleted.Select(d => $"{d.FileHash}/{d.ShardIndex}"));
                return Task.CompletedTask;
            },
        };
        await cleanup.RunCleanupAsync();

        // Cleanup must remove the bytes from the holder, delete the record and report the shard
        // exactly once.
        Assert.False(holder.Store.HasShard("old", 4));
        Assert.Empty(await shards.GetShardsForFileAsync("old"));
        Assert.Equal(["old/4"], reported);
    }
}
