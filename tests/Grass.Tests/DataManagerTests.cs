/*
 * Runs each data manager against a fresh temporary database: the sync queue, sync filters, block
 * list, conflicts, manifest, peers, settings and the STUN server cache. Each test drives a manager
 * through its public calls and reads the results back through the same manager. Raw SQL is used
 * only to backdate queue rows.
 */
using Grass.Core.Models;
using Grass.Data.Managers;

namespace Grass.Tests;

public class DataManagerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own database, which
    /// Dispose removes.
    /// </summary>
    private readonly TempDatabase _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task SyncQueueDequeuesInOrderAndFailsAfterFiveRetries()
    {
        var queue = new SyncQueueManager(_temp.Db);
        await queue.EnqueueAsync("a.txt", "push", "peer-1");
        await queue.EnqueueAsync("b.txt", "delete", "peer-2");

        var first = await queue.DequeueAsync();
        // Dequeue returns the oldest pending row and marks it processing.
        Assert.Equal(("a.txt", "processing"), (first!.FilePath, first.Status));
        // Four failures leave the item pending with a retry count of 4; the fifth takes it out of
        // the pending set, so the next dequeue moves on to b.txt.
        for (var i = 0; i < 4; i++)
            await queue.MarkFailedAsync(first.Id);
        Assert.Equal(4, (await queue.GetPendingAsync()).Single(q => q.Id == first.Id).RetryCount);
        await queue.MarkFailedAsync(first.Id);

        var second = await queue.DequeueAsync();
        Assert.Equal("b.txt", second!.FilePath);
        await queue.MarkCompleteAsync(second.Id);
        // With a.txt failed and b.txt complete, nothing is left to dequeue.
        Assert.Null(await queue.DequeueAsync());

        // Resetting failures for peer-1 makes a.txt pending again, keeping its original id with
        // the retry count back at 0.
        await queue.ResetFailedForPeerAsync("peer-1");
        var retried = await queue.DequeueAsync();
        Assert.Equal((first.Id, 0), (retried!.Id, retried.RetryCount));
    }

    [Fact]
    public async Task SyncQueueCleanupRemovesOnlyRowsOlderThanTheCutoff()
    {
        var queue = new SyncQueueManager(_temp.Db);
        await queue.EnqueueAsync("old.txt", "push", "p");
        await queue.EnqueueAsync("recent.txt", "push", "p");
        // Backdates old.txt by eight days, past the seven-day cutoff.
        await _temp.Db.ExecuteAsync("UPDATE sync_queue SET created_at = datetime('now', '-8 days') WHERE file_path = 'old.txt'");
        // A minute younger than the cutoff, on the cutoff's own day.
        await _temp.Db.ExecuteAsync("UPDATE sync_queue SET created_at = datetime('now', '-7 days', '+1 minute') WHERE file_path = 'recent.txt'");

        // Uses a 7-day cutoff: old.txt at 8 days is removed, while recent.txt, a minute inside the
        // window, stays.
        await queue.CleanupOldItemsAsync(7);

        Assert.Equal(["recent.txt"], (await queue.GetPendingAsync()).Select(q => q.FilePath));
    }

    [Fact]
    public async Task SyncFiltersExcludeFoldersLeavesAndStarPatterns()
    {
        var filters = new SyncFilterManager(_temp.Db);
        await filters.AddFilterAsync("build");
        await filters.AddFilterAsync("*.log");
        await filters.AddFilterAsync("Thumbs*");
        await filters.AddFilterAsync("a*b");
        var disabled = await filters.AddFilterAsync("secret");
        await filters.SetEnabledAsync(disabled, false);

        // Excluded cases: a bare folder name as the whole path or as a segment with either
        // separator, *.log regardless of case, and Thumbs* on the last segment. Kept cases: a
        // longer name starting with build, names that only contain a pattern, axb despite the a*b
        // filter, and paths under the disabled secret filter.
        string[] excluded = ["build", "build\\out\\a.o", "src/build", "logs/App.LOG", "pics/Thumbs.db"];
        string[] kept = ["builder/a.o", "log.txt", "myThumbs.db", "axb", "secret/key"];
        foreach (var path in excluded)
            Assert.True(await filters.IsExcludedAsync(path), path);
        foreach (var path in kept)
            Assert.False(await filters.IsExcludedAsync(path), path);
        // Disabled filters are still listed, so the count is 5.
        Assert.Equal(5, (await filters.GetAllFiltersAsync()).Count);
    }

    [Fact]
    public async Task BlockListUpsertsAndUnblocks()
    {
        var blocks = new BlockListManager(_temp.Db);
        await blocks.BlockPeerAsync("bad", "spam");
        // Blocking again replaces the row instead of adding one, and the omitted reason clears the
        // earlier spam reason to null.
        await blocks.BlockPeerAsync("bad");

        Assert.True(await blocks.IsBlockedAsync("bad"));
        var info = Assert.Single(await blocks.GetBlockedPeersAsync());
        Assert.Null(info.Reason);

        await blocks.UnblockPeerAsync("bad");
        Assert.False(await blocks.IsBlockedAsync("bad"));
        Assert.Equal(0, await blocks.GetBlockedCountAsync());
    }

    [Fact]
    public async Task ConflictsStayUnresolvedUntilResolved()
    {
        var conflicts = new ConflictManager(_temp.Db);
        await conflicts.RecordConflictAsync("a.txt", "local", "remote", "peer");
        await conflicts.RecordConflictAsync("b.txt", "l2", "r2", "peer");

        var a = (await conflicts.GetUnresolvedAsync()).Single(c => c.FilePath == "a.txt");
        Assert.Equal(("local", "remote", "peer"), (a.LocalVersion, a.RemoteVersion, a.RemotePeerId));
        // Resolving keeps the row: it drops out of the unresolved count, but GetAll still returns
        // it flagged as resolved.
        await conflicts.ResolveAsync(a.Id);

        Assert.Equal(1, await conflicts.GetUnresolvedCountAsync());
        Assert.True((await conflicts.GetAllAsync()).Single(c => c.Id == a.Id).Resolved);
    }

    [Fact]
    public async Task ManifestHidesDeletedRowsUntilUpsertedAgain()
    {
        var manifest = new ManifestManager(_temp.Db);
        // A fixed UTC time checks that the timestamp round-trips exactly through storage.
        var modified = new DateTime(2026, 5, 1, 12, 30, 0, DateTimeKind.Utc);
        var entry = new ManifestEntry { FilePath = "Docs/A.txt", Sha256Hash = "h1", VersionVector = "{\"p\":1}", LastModifiedUtc = modified, FileSize = 5 };
        await manifest.UpsertAsync(entry);

        // Looked up in different letter case than it was stored in, so path lookups ignore case.
        var read = await manifest.GetByPathAsync("docs/a.txt");
        Assert.Equal(("h1", "{\"p\":1}", modified, 5L), (read!.Sha256Hash, read.VersionVector, read.LastModifiedUtc, read.FileSize));

        // A deleted status hides the row from GetAll, and upserting the same entry brings it back.
        await manifest.UpdateStatusAsync("docs/a.txt", "deleted");
        Assert.Empty(await manifest.GetAllAsync());
        await manifest.UpsertAsync(entry);
        Assert.Single(await manifest.GetAllAsync());

        // DeleteAsync removes the row entirely, again matching the path regardless of case.
        await manifest.DeleteAsync("DOCS/A.TXT");
        Assert.Null(await manifest.GetByPathAsync("Docs/A.txt"));
    }

    [Fact]
    public async Task PeersKeepTheirEndpointWhenUpdatedWithoutOne()
    {
        var peers = new PeerManager(_temp.Db);
        await peers.AddOrUpdatePeerAsync("p1", [1, 2], "1.2.3.4:5");
        await peers.AddOrUpdatePeerAsync("p1", [3, 4]);
        // Peers added as discovered get type device, while AddOrUpdatePeerAsync gives sync.
        await peers.AddOrUpdateDiscoveredPeerAsync("p2", "10.0.0.2:7");
        await peers.UpdateNatTypeAsync("p2", "Symmetric");

        var p1 = await peers.GetPeerAsync("p1");
        Assert.Equal(("1.2.3.4:5", "sync"), (p1!.LastEndpoint, p1.PeerType));
        Assert.True(await peers.IsKnownPeerAsync([3, 4]));
        Assert.False(await peers.IsKnownPeerAsync([1, 2]));
        var p2 = await peers.GetPeerAsync("p2");
        Assert.Equal(("device", "Symmetric"), (p2!.PeerType, p2.NatType));
        Assert.Equal(2, await peers.GetPeerCountAsync());
    }

    [Fact]
    public async Task SettingsFallBackToTheDefaultForMissingOrUnreadableValues()
    {
        var settings = new SettingsManager(_temp.Db);
        Assert.Equal(7, await settings.GetLongAsync("missing", 7));
        await settings.SetAsync("offer", "lots");
        // A stored value that is not a number falls back to the default 7, but a stored 0 is
        // returned as 0 rather than treated as missing.
        Assert.Equal(7, await settings.GetLongAsync("offer", 7));
        await settings.SetLongAsync("offer", 0);
        Assert.Equal(0, await settings.GetLongAsync("offer", 7));
    }

    [Fact]
    public async Task StunServerCacheHoldsOnlyTheLatestList()
    {
        var stun = new StunServerManager(_temp.Db);
        await stun.CacheServersAsync(["old:3478"]);
        // Caching replaces the previous list, and reads come back sorted.
        await stun.CacheServersAsync(["b:3478", "a:3478"]);

        Assert.Equal(["a:3478", "b:3478"], await stun.GetCachedServersAsync());
    }
}
