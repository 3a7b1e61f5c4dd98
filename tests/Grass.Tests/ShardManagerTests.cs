/*
 * Exercises ShardManager against a fresh temporary database: assigning shards, moving them through
 * statuses, counting replication, marking them lost or stale, and checking balance. Each test gets
 * its own TempDatabase, which is disposed afterwards, so rows never carry over between tests.
 * StoreAsync is the shared setup step. It assigns a run of shards and then marks each one stored.
 */
using Grass.Data.Managers;

namespace Grass.Tests;

public class ShardManagerTests : IDisposable
{
    private readonly TempDatabase _temp = new();
    private readonly ShardManager _shards;

    public ShardManagerTests() => _shards = new ShardManager(_temp.Db);

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Assigns shards first through first+count-1, each to a peer named by the prefix plus the
    /// index, then marks them stored. For example, StoreAsync("weak", 8, "w") gives shards 0..7 on
    /// peers w0..w7, all of size 100. The status update addresses the same (file, index, peer) row,
    /// so the assignment must come first.
    /// </summary>
    private async Task StoreAsync(string file, int count, string peer = "p", int first = 0)
    {
        for (var i = first; i < first + count; i++)
        {
            await _shards.AssignShardAsync(file, i, $"{peer}{i}", 100);
            await _shards.UpdateStatusAsync(file, i, $"{peer}{i}", "stored");
        }
    }

    [Fact]
    public async Task AdapterRecordsShardAsStoredWithItsHash()
    {
        var repo = new ShardRepositoryAdapter(_shards);
        await repo.RecordShardAsync("f", 3, "peer", 512, "abc");

        var record = Assert.Single(await repo.GetShardsForFileAsync("f"));
        Assert.Equal((3, "peer", 512, "stored", "abc"), (record.ShardIndex, record.PeerId, record.ShardSize, record.Status, record.ShardHash));
        Assert.Equal(["f"], await repo.GetAllBackedUpFileHashesAsync());
    }

    [Fact]
    public async Task UnderReplicatedFilesCountOnlyStoredAndVerifiedShards()
    {
        await StoreAsync("healthy", 8);
        await StoreAsync("weak", 8, "w");
        // With w0 lost, weak keeps seven stored shards, one short of the threshold of eight used
        // below.
        await _shards.MarkPeerShardsLostAsync("w0");
        await _shards.AssignShardAsync("weak", 9, "w9", 100); // pending does not count
        await StoreAsync("dup", 7, "d");
        await StoreAsync("dup", 1, "e"); // shard 0 again: eight rows, seven shards

        // With a threshold of 8, healthy has eight distinct stored shards and is left out. Order()
        // makes the comparison independent of the query's row order.
        Assert.Equal(["dup", "weak"], (await _shards.GetUnderReplicatedFilesAsync(8)).Order());
        // CanReconstructAsync agrees with the same count: seven usable shards are not enough for
        // weak or for dup.
        Assert.False(await _shards.CanReconstructAsync("weak"));
        Assert.False(await _shards.CanReconstructAsync("dup"));
        Assert.True(await _shards.CanReconstructAsync("healthy"));
    }

    [Fact]
    public async Task LostMarkingSparesPendingAndStaleShards()
    {
        await StoreAsync("f", 1, "x");
        await _shards.AssignShardAsync("f", 1, "x0", 100);
        await _shards.AssignShardAsync("g", 0, "x0", 100);
        await _shards.MarkStaleAsync("g", 0, "x0");

        // Only the stored shard on x0 is expected to turn lost. The pending f/1 and the stale g/0
        // keep their statuses.
        await _shards.MarkPeerShardsLostAsync("x0");

        var statuses = (await _shards.GetShardsOnPeerAsync("x0")).Select(s => (s.FileHash, s.ShardIndex, s.Status));
        Assert.Equal([("f", 0, "lost"), ("f", 1, "pending"), ("g", 0, "stale")], statuses);
    }

    [Fact]
    public async Task StaleMarkingKeepsTheFirstStaleTimeForRetention()
    {
        await StoreAsync("old", 1);
        await StoreAsync("new", 1);
        await _shards.MarkStaleAsync("old", 0, "p0");
        // The second marking of old comes after the aging, and it must not reset stale_at. Marking
        // new afterwards leaves only old past the 30-day limit queried below.
        await _temp.AgeAsync("backup_shards", "stale_at", TimeSpan.FromDays(40));
        await _shards.MarkStaleAsync("old", 0, "p0");
        await _shards.MarkStaleAsync("new", 0, "p0");

        var stale = Assert.Single(await _shards.GetStaleShardsAsync(30));
        Assert.Equal("old", stale.FileHash);
        // Checking 39 days rather than 40 leaves slack for the seconds that pass while the test
        // runs.
        Assert.True(stale.StaleAt < DateTime.UtcNow.AddDays(-39));
    }

    [Fact]
    public async Task UnbalancedWhenOnePeerHoldsTwoShardsOfAFile()
    {
        await StoreAsync("f", 2);
        // Shards 0 and 1 sit on p0 and p1, one per peer, so nothing is unbalanced yet.
        Assert.False(await _shards.HasUnbalancedShardsAsync());

        // Shard 5 on p0 gives that peer a second shard of f. Making it verified rather than stored
        // shows that verified shards count toward balance and that the status change stamps
        // VerifiedAt.
        await _shards.AssignShardAsync("f", 5, "p0", 100);
        await _shards.UpdateStatusAsync("f", 5, "p0", "verified");
        Assert.True(await _shards.HasUnbalancedShardsAsync());
        Assert.NotNull((await _shards.GetShardsForFileAsync("f")).Single(s => s.ShardIndex == 5).VerifiedAt);
    }

    [Fact]
    public async Task ReassigningAShardResetsItToPendingAndKeepsItsHash()
    {
        await _shards.AssignShardAsync("f", 0, "p", 100, "hash");
        await _shards.UpdateStatusAsync("f", 0, "p", "stored");
        // Assigning the same file, index and peer again with a new size and no hash updates the
        // existing row rather than adding a second one.
        await _shards.AssignShardAsync("f", 0, "p", 200);

        var shard = Assert.Single(await _shards.GetShardsForFileAsync("f"));
        Assert.Equal(("pending", 200, "hash"), (shard.Status, shard.ShardSize, shard.ShardHash));
    }
}
