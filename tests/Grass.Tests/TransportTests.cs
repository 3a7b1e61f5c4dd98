/*
 * Drives the peer transport between two real hosts on loopback. It covers key management, pings
 * with identity checks, shard storage against an offered capacity, manifest and file transfer,
 * pushes and change notices, and the block list. A offers no shard capacity (null) and B offers
 * 100 bytes. Most tests check B's Calls log to see which requests reached its handlers.
 * PinnedEndpoint carries the expected peer id, and the plain Endpoint is used where a call is made
 * without it.
 */
using System.Security.Cryptography;
using System.Text;
using Grass.Core.Crypto;
using Grass.Core.Models;
using Grass.Data.Managers;
using Grass.Transport.Security;
using Grpc.Core;

namespace Grass.Tests;

/// <summary>Real hosts on 127.0.0.1; one class, so that the static SkipPortBound is not shared.</summary>
public class TransportTests : IAsyncLifetime
{
    private PeerNode _a = null!;
    private PeerNode _b = null!;

    public async Task InitializeAsync()
    {
        _a = await PeerNode.StartAsync(offeredBytes: null);
        _b = await PeerNode.StartAsync(offeredBytes: 100);
    }

    public async Task DisposeAsync()
    {
        await _a.DisposeAsync();
        await _b.DisposeAsync();
    }

    [Fact]
    public async Task KeyManagerKeepsOneIdentityAndDatabaseKey()
    {
        var dir = Path.Combine(_a.Temp.Dir, "other-keys");
        // A separate folder keeps these keys apart from A's own.
        var keys = new KeyManager(dir, new TaggedProtector());
        Assert.False(keys.KeysExist());
        var made = await keys.GenerateKeysAsync();

        Assert.True(keys.KeysExist());
        Assert.Equal(made.PeerId, (await keys.LoadIdentityAsync()).PeerId);
        // The generated peer id is expected to be 64 characters long.
        Assert.Equal(64, made.PeerId.Length);
        // Asking twice returns the same database key rather than creating a new one.
        Assert.Equal(await keys.GetOrCreateDatabaseKeyAsync(), await keys.GetOrCreateDatabaseKeyAsync());

        // db.key is replaced with 36 bytes that the key manager did not write. Loading then fails
        // with CryptographicException instead of creating a fresh key.
        File.WriteAllBytes(Path.Combine(dir, "db.key"), new byte[36]);
        await Assert.ThrowsAsync<CryptographicException>(keys.GetOrCreateDatabaseKeyAsync);
    }

    [Fact]
    public async Task PingCarriesCandidatesAndTheProvenIdToTheHandler()
    {
        // Passes B's id as the argument, yet B logs A's id. The handler receives the id proven by
        // the connection, not the one the caller supplies.
        Assert.True(await _a.Transport.PingAsync(_b.PinnedEndpoint, _b.Identity.PeerId, "[cands]", default));
        // The unpinned endpoint with no candidates logs an empty candidate field, hence the
        // trailing space.
        Assert.True(await _a.Transport.PingAsync(_b.Endpoint, _a.Identity.PeerId, default));

        Assert.Equal([$"ping {_a.Identity.PeerId} [cands]", $"ping {_a.Identity.PeerId} "], _b.Calls);
    }

    [Fact]
    public async Task ServerWithAnotherPeerIdOrPortIsRefused()
    {
        // Pins A's id at B's endpoint; B's certificate proves B, so the ping fails.
        Assert.False(await _a.Transport.PingAsync($"{_a.Identity.PeerId}@{_b.Endpoint}", _a.Identity.PeerId, default));

        // B's certificate now names another port, as one replayed from elsewhere would.
        _b.Credentials.LocalGrpcPort = _b.Host.BoundPort + 1;
        Assert.False(await _a.Transport.PingAsync(_b.PinnedEndpoint, _a.Identity.PeerId, default));
        // SkipPortBound is static, so it is reset in finally to keep the port check on for the
        // rest of the run.
        PeerTlsCredentials.SkipPortBound = true;
        try { Assert.True(await _a.Transport.PingAsync(_b.PinnedEndpoint, _a.Identity.PeerId, default)); }
        finally { PeerTlsCredentials.SkipPortBound = false; }
        // Only the ping accepted with the port check skipped reached B's handler.
        Assert.Single(_b.Calls);
    }

    [Fact]
    public async Task ShardsAreStoredWithinTheOfferAndRetrievedAndDeleted()
    {
        // A, started with a null offer, accepts a shard for a hash it never saved.
        Assert.True(await _b.Transport.StoreShardAsync(_a.PinnedEndpoint, "never-saved", 0, 16, new byte[60], default));
        // Against B's 100-byte offer, shard 1 at 60 bytes fits. Shard 2 at 60 would bring the
        // total to 120, so it is refused. Resending shard 1 at 90 replaces the old 60 bytes,
        // giving 90, so it is accepted.
        Assert.True(await _a.Transport.StoreShardAsync(_b.PinnedEndpoint, "h", 1, 16, new byte[60], default));
        Assert.False(await _a.Transport.StoreShardAsync(_b.PinnedEndpoint, "h", 2, 16, new byte[60], default));
        Assert.True(await _a.Transport.StoreShardAsync(_b.PinnedEndpoint, "h", 1, 16, new byte[90], default));
        // With the offer at 0, even a 1-byte shard is refused.
        _b.Host.SyncService.OfferedCapacityBytes = 0;
        Assert.False(await _a.Transport.StoreShardAsync(_b.PinnedEndpoint, "h", 3, 16, new byte[1], default));

        // B logs a confirm only for accepted stores, each with its size.
        Assert.Equal(["confirm h 1 60", "confirm h 1 90"], _b.Calls);
        // Retrieval returns the latest 90-byte copy of shard 1; the refused shard 2 does not
        // exist.
        Assert.Equal(90, (await _a.Transport.RetrieveShardAsync(_b.Endpoint, "h", 1, default))!.Length);
        Assert.Null(await _a.Transport.RetrieveShardAsync(_b.Endpoint, "h", 2, default));
        Assert.True(await _a.Transport.DeleteShardAsync(_b.PinnedEndpoint, "h", 1, default));
        Assert.False(_b.Store.HasShard("h", 1));
    }

    [Fact]
    public async Task ManifestDownloadChangeAndPushReachTheHost()
    {
        _b.Manifest.Add(new ManifestEntry { FilePath = "a.txt", Sha256Hash = "s", VersionVector = "{\"b\":2}", FileSize = 70_000, LastModifiedUtc = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc) });
        var contents = new string('x', 70_000);
        File.WriteAllText(Path.Combine(_b.SyncRoot, "a.txt"), contents);

        // The manifest entry keeps its vector, size and timestamp across the wire.
        var manifest = Assert.Single(await _a.Transport.GetManifestAsync(_b.PinnedEndpoint, default));
        Assert.Equal(("a.txt", "{\"b\":2}", 70_000L, 2026), (manifest.FilePath, manifest.VersionVector, manifest.FileSize, manifest.LastModifiedUtc.Year));

        var progress = new List<TransferProgressRecord>();
        var target = Path.Combine(_a.Temp.Dir, "a.download");
        // SyncProgress records each report as it is made, so the last one must equal the full
        // 70,000 bytes.
        Assert.True(await _a.Transport.DownloadFileAsync(_b.PinnedEndpoint, "a.txt", target, new SyncProgress(p => progress.Add(new(p.BytesTransferred, p.TotalSize))), default));
        Assert.Equal(contents, File.ReadAllText(target));
        Assert.Equal(new TransferProgressRecord(70_000, 70_000), progress[^1]);
        // A missing file gives false rather than an exception.
        Assert.False(await _a.Transport.DownloadFileAsync(_b.PinnedEndpoint, "missing.txt", target, null, default));

        // A delete notice is sent with an empty hash and the deleted flag set.
        Assert.True(await _a.Transport.NotifyChangeAsync(_b.PinnedEndpoint, "gone.txt", "", "{\"a\":3}", true, default));
        var metadata = new FileMetadataInfo { LastWriteTimeUtc = new DateTime(2025, 5, 5, 0, 0, 0, DateTimeKind.Utc) };
        Assert.True(await _a.Transport.PushFileAsync(_b.PinnedEndpoint, Path.Combine("d", "new.txt"), "s2", "{\"a\":1}", Encoding.UTF8.GetBytes("hi"), metadata, default));
        // A relative path that leaves the sync root is rejected with an RpcException.
        await Assert.ThrowsAsync<RpcException>(() => _a.Transport.PushFileAsync(_b.PinnedEndpoint, "../escape.txt", "s", "{}", [1], null, default));

        var a = _a.Identity.PeerId;
        // The change entry shows the empty hash as a double space. The push entry shows the
        // metadata's year and the decoded contents.
        Assert.Equal([$"change gone.txt  {a} {{\"a\":3}} True", $"push {Path.Combine("d", "new.txt")} {a} {{\"a\":1}} 2025 hi"], _b.Calls);
    }

    [Fact]
    public async Task BlockedPeerIsRefused()
    {
        // Only B blocks A.
        await new BlockListManager(_b.Temp.Db).BlockPeerAsync(_a.Identity.PeerId, "abuse");

        Assert.False(await _a.Transport.PingAsync(_b.PinnedEndpoint, _a.Identity.PeerId, default));
        // Store is refused with PermissionDenied, whereas the blocked ping just returns false.
        var refused = await Assert.ThrowsAsync<RpcException>(() => _a.Transport.StoreShardAsync(_b.PinnedEndpoint, "h", 0, 16, [1], default));
        Assert.Equal(StatusCode.PermissionDenied, refused.StatusCode);
        // B can still ping A, so the block applies in one direction only, and none of A's calls
        // reached B's handlers.
        Assert.True(await _b.Transport.PingAsync(_a.PinnedEndpoint, _b.Identity.PeerId, default));
        Assert.Empty(_b.Calls);
    }

    private record TransferProgressRecord(long Bytes, long Total);

    /// <summary>Reports at once, where Progress&lt;T&gt; would post to the thread pool.</summary>
    private sealed class SyncProgress(Action<Grass.Core.Interfaces.TransferProgress> report) : IProgress<Grass.Core.Interfaces.TransferProgress>
    {
        public void Report(Grass.Core.Interfaces.TransferProgress value) => report(value);
    }
}
