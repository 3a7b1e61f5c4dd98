/*
 * Runs two full sync engines against each other over real gRPC hosts on loopback and checks the
 * behaviour end to end. It covers new and changed files, deletes going to trash, deletes made
 * while an engine was stopped, concurrent edits resolved by conflict copies, a removed sync
 * folder, queued changes for an unreachable peer, exclude filters and the backup hand-off. The
 * engines learn of each other only through their GetConnectedPeers delegates. Those delegates read
 * the shared _connected flag, so a test can partition the engines by clearing it. Syncing is
 * asynchronous, so assertions wait through Until, which polls a condition every 100 ms for about
 * 15 seconds before failing.
 */
using System.Text.Json;
using Grass.Data.Managers;
using Grass.SyncEngine;

namespace Grass.Tests;

/// <summary>Two engines, each behind its own gRPC host on 127.0.0.1, wired as App wires them.</summary>
public class SyncEngineTests : IAsyncLifetime
{
    private PeerNode _a = null!;
    private PeerNode _b = null!;
    /// <summary>
    /// Read on every call of the peer delegates, so flipping it takes effect at each engine's next
    /// lookup.
    /// </summary>
    private bool _connected = true;
    /// <summary>
    /// Extra peers appended to A's view only; B's delegate never includes them.
    /// </summary>
    private readonly List<(string, string)> _otherPeers = [];
    /// <summary>
    /// Collects the peer ids that A's engine asked to reach through another peer. It is locked
    /// because the engine invokes the delegate from its own tasks.
    /// </summary>
    private readonly List<string> _syncRequests = [];

    public async Task InitializeAsync()
    {
        _a = await PeerNode.StartAsync(withEngine: true);
        _b = await PeerNode.StartAsync(withEngine: true);
        // Only A excludes *.log, and the filter is stored before A's engine starts.
        await new SyncFilterManager(_a.Temp.Db).AddFilterAsync("*.log");
        _a.Engine!.GetConnectedPeers = () => _connected ? [(_b.Identity.PeerId, _b.Endpoint), .. _otherPeers] : [];
        _b.Engine!.GetConnectedPeers = () => _connected ? [(_a.Identity.PeerId, _a.Endpoint)] : [];
        _a.Engine.RequestSyncViaPeer = peerId =>
        {
            lock (_syncRequests) _syncRequests.Add(peerId);
            return Task.CompletedTask;
        };
        await _a.Engine.StartAsync();
        await _b.Engine.StartAsync();
        // As App does when the hub relates the two devices.
        await _a.Engine.ReconcileWithPeerAsync(_b.Identity.PeerId, _b.Endpoint);
        await _b.Engine.ReconcileWithPeerAsync(_a.Identity.PeerId, _a.Endpoint);
    }

    public async Task DisposeAsync()
    {
        await _a.DisposeAsync();
        await _b.DisposeAsync();
    }

    /// <summary>
    /// Creates parent folders so nested paths such as docs/note.txt work, and returns the full path
    /// so a test can later edit or delete the same file.
    /// </summary>
    private static string Write(PeerNode node, string path, string text)
    {
        var full = Path.Combine(node.SyncRoot, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>
    /// Returns null when the file is missing or still held open by a writer. Until conditions can
    /// therefore treat a file that is still arriving as not there yet.
    /// </summary>
    private static string? Read(PeerNode node, string path)
    {
        try { return File.ReadAllText(Path.Combine(node.SyncRoot, path)); }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Polls up to 150 times, 100 ms apart, which is about 15 seconds in all, then fails the test
    /// naming what it was waiting for.
    /// </summary>
    private static async Task Until(Func<Task<bool>> condition, string what)
    {
        for (var i = 0; i < 150; i++)
        {
            if (await condition()) return;
            await Task.Delay(100);
        }
        Assert.Fail($"Timed out waiting for {what}");
    }

    private static Task Until(Func<bool> condition, string what) => Until(() => Task.FromResult(condition()), what);

    [Fact]
    public async Task NewAndChangedFilesArriveAndOldContentsStandInHistory()
    {
        var full = Write(_a, "docs/note.txt", "one");
        await Until(() => Read(_b, "docs/note.txt") == "one", "the new file on B");

        File.WriteAllText(full, "two");
        await Until(() => Read(_b, "docs/note.txt") == "two", "the change on B");

        // Only the overwritten contents "one" go into B's history; "two" is the live file.
        var saved = Assert.Single(await _b.Engine!.VersionHistory.ListVersionsAsync("docs/note.txt"));
        Assert.Equal("one", File.ReadAllText(saved.StoredAt));
        // The vector holds A's id alone with counter 2, one step for the create and one for the
        // edit. Receiving the file adds no entry for B.
        Assert.Equal("{\"" + _a.Identity.PeerId + "\":2}", (await _b.Engine.ManifestManager.GetByPathAsync("docs/note.txt"))!.VersionVector);
    }

    [Fact]
    public async Task KnownPeerNeverReconciledWithGetsNothing()
    {
        // A third host with no engine, known to A through _otherPeers but never reconciled with.
        // await using stops it when the test ends.
        await using var backupHost = await PeerNode.StartAsync();
        _otherPeers.Add((backupHost.Identity.PeerId, backupHost.Endpoint));

        Write(_a, "private.txt", "mine");
        await Until(() => Read(_b, "private.txt") == "mine", "the file on B");

        // B got the file, yet the third host saw no call and A queued nothing for it, so changes
        // go only to reconciled peers.
        Assert.Empty(backupHost.Calls);
        Assert.Empty(await new SyncQueueManager(_a.Temp.Db).GetPendingAsync());
    }

    [Fact]
    public async Task DeleteMovesTheOtherCopyToTrashWhenceItIsRestored()
    {
        var full = Write(_a, "gone.txt", "keep me");
        await Until(() => Read(_b, "gone.txt") != null, "the file on B");

        File.Delete(full);
        await Until(() => !File.Exists(Path.Combine(_b.SyncRoot, "gone.txt")), "the delete on B");

        // B's copy went to trash rather than being removed outright, and the entry records A as
        // the deleter.
        var trashed = Assert.Single(await _b.Engine!.TrashManager.ListTrashAsync());
        Assert.Equal(_a.Identity.PeerId, trashed.DeletedByPeer);
        await _b.Engine.TrashManager.RestoreAsync(trashed.Id);
        Assert.Equal("keep me", Read(_b, "gone.txt"));
    }

    [Fact]
    public async Task FileDeletedWhileStoppedIsDeletedOnThePeer()
    {
        var full = Write(_a, "old.txt", "stale");
        await Until(() => Read(_b, "old.txt") != null, "the file on B");
        // A is stopped before the delete, so no running watcher sees it happen.
        await _a.Engine!.StopAsync();
        File.Delete(full);

        // A fresh engine over A's database, transport, folders and identity, as a restart would
        // build it. The delete can only be found by comparing what the database recorded with what
        // is on disk.
        using var restarted = new GrassSyncEngine(_a.Temp.Db, _a.Transport, _a.SyncRoot,
            Path.Combine(_a.Temp.Dir, "history"), Path.Combine(_a.Temp.Dir, "trash"), _a.Identity.PeerId);
        await restarted.StartAsync();
        await restarted.ReconcileWithPeerAsync(_b.Identity.PeerId, _b.Endpoint);

        // B applies the delete notice after answering it.
        await Until(async () => (await _b.Engine!.TrashManager.ListTrashAsync()).Count == 1, "the file in B's trash");
        Assert.Null(Read(_b, "old.txt"));
    }

    [Fact]
    public async Task EditsOnBothSidesWhileApartConvergeWithAConflictCopy()
    {
        Write(_a, "shared.txt", "base");
        await Until(() => Read(_b, "shared.txt") == "base", "the file on B");
        // Partitions the engines: both delegates now return no peers, so each side indexes its own
        // edit without sending it.
        _connected = false;

        Write(_a, "shared.txt", "from A");
        Write(_b, "shared.txt", "from B");
        // Waits until A's vector has reached counter 2 for its own edit and B's vector names B.
        // Both divergent edits are then recorded before the engines reconnect.
        await Until(async () => (await _a.Engine!.ManifestManager.GetByPathAsync("shared.txt"))!.VersionVector.Contains(":2")
            && (await _b.Engine!.ManifestManager.GetByPathAsync("shared.txt"))!.VersionVector.Contains(_b.Identity.PeerId), "both edits indexed");
        _connected = true;

        // A single reconcile started from A is expected to bring both sides to the same result.
        await _a.Engine!.ReconcileWithPeerAsync(_b.Identity.PeerId, _b.Endpoint);

        // The greater peer id's edit stays at the path on both, the other is the copy on both.
        var aStays = string.CompareOrdinal(_a.Identity.PeerId, _b.Identity.PeerId) > 0;
        // The ordinal comparison decides which edit keeps the path. For example, if A's id sorts
        // after B's, "from A" stays at shared.txt and "from B" becomes the conflict copy.
        var (kept, copied) = aStays ? ("from A", "from B") : ("from B", "from A");
        foreach (var node in new[] { _a, _b })
        {
            // The wildcard stands for the peer prefix and date in the conflict copy's name, and
            // exactly one such copy must exist on each side.
            await Until(() => Read(node, "shared.txt") == kept
                && Directory.GetFiles(node.SyncRoot, "shared (conflict - *).txt").Length == 1, "the result on both");
            Assert.Equal(copied, File.ReadAllText(Directory.GetFiles(node.SyncRoot, "shared (conflict - *).txt")[0]));
        }
        // Both manifests must agree on hash and vector. The vectors are compared as sorted
        // dictionaries, so the key order in the JSON does not matter.
        var entries = new[] { _a, _b }.Select(n => n.Engine!.ManifestManager.GetByPathAsync("shared.txt").Result!).ToList();
        Assert.Equal(entries[0].Sha256Hash, entries[1].Sha256Hash);
        Assert.Equal(Versions(entries[0].VersionVector), Versions(entries[1].VersionVector));
        // A records the conflict once, naming B as the remote peer.
        var conflict = Assert.Single(await _a.Engine.ConflictManager.GetUnresolvedAsync());
        Assert.Equal(("shared.txt", _b.Identity.PeerId), (conflict.FilePath, conflict.RemotePeerId));
    }

    /// <summary>
    /// Parses a JSON version vector into a SortedDictionary, so two vectors with the same entries
    /// compare equal whatever their key order.
    /// </summary>
    private static SortedDictionary<string, long> Versions(string vector) =>
        new(JsonSerializer.Deserialize<Dictionary<string, long>>(vector)!);

    [Fact]
    public async Task DeletedSyncFolderDeletesNothingOnThePeerAndComesBack()
    {
        Write(_a, "docs/kept.txt", "safe");
        await Until(() => Read(_b, "docs/kept.txt") == "safe", "the file on B");

        // Removes the whole sync root. The engine must not read this as every file having been
        // deleted.
        Directory.Delete(_a.SyncRoot, recursive: true);

        // The folder comes back with its files, and the watcher still reports new files written
        // into it.
        await Until(() => Read(_a, "docs/kept.txt") == "safe", "the file back on A");
        Write(_a, "after.txt", "watched");
        await Until(() => Read(_b, "after.txt") == "watched", "a new file from the recreated folder on B");
        Assert.Equal("safe", Read(_b, "docs/kept.txt"));
        // An empty trash on B shows that nothing was deleted there.
        Assert.Empty(await _b.Engine!.TrashManager.ListTrashAsync());
    }

    [Fact]
    public async Task ChangeForAStoppedPeerIsQueuedAndDeliveredByReconcile()
    {
        // Stops only B's gRPC host. B's engine and the _connected flag are untouched, so A still
        // lists B as connected but cannot deliver to it.
        await _b.Host.StopAsync();
        var queue = new SyncQueueManager(_a.Temp.Db);
        Write(_a, "later.txt", "queued");
        // When delivery fails, A writes a queue row for B and also asks, through
        // RequestSyncViaPeer, for B to be reached via another peer.
        await Until(async () => (await queue.GetPendingAsync()).Any(q => q.FilePath == "later.txt" && q.PeerId == _b.Identity.PeerId), "the queue row");
        Assert.Contains(_b.Identity.PeerId, _syncRequests);

        await _b.Host.StartAsync();
        // Reconciling with the restarted host delivers the queued file and empties the queue.
        await _a.Engine!.ReconcileWithPeerAsync(_b.Identity.PeerId, _b.Endpoint);

        Assert.Equal("queued", Read(_b, "later.txt"));
        Assert.Empty(await queue.GetPendingAsync());
    }

    [Fact]
    public async Task FileMatchingAnExcludeFilterIsNotSent()
    {
        Write(_a, "debug.log", "noise");
        Write(_a, "kept.txt", "signal");
        await Until(() => Read(_b, "kept.txt") == "signal", "the kept file on B");
        // The extra half second after kept.txt arrives gives debug.log, which was written first,
        // time to show up if it were going to be sent.
        await Task.Delay(500);

        Assert.False(File.Exists(Path.Combine(_b.SyncRoot, "debug.log")));
        // The excluded file is not even indexed in A's manifest.
        Assert.Null(await _a.Engine!.ManifestManager.GetByPathAsync("debug.log"));
    }

    [Fact]
    public async Task ChangedFileGoesToBackup()
    {
        var backups = new List<(string Text, string Path, long Version)>();
        // Replaces the backup delegate with one that records the decoded text, the path and the
        // version, ignoring the last argument.
        _a.Engine!.BackupFileAsync = (data, path, version, _) =>
        {
            lock (backups) backups.Add((System.Text.Encoding.UTF8.GetString(data), path, version));
            return Task.CompletedTask;
        };

        Write(_a, "photo.raw", "pixels");
        await Until(() => { lock (backups) return backups.Count > 0; }, "the backup call");

        // A newly created file is backed up as version 1.
        Assert.Equal(("pixels", "photo.raw", 1L), backups[0]);
    }
}
