/*
 * Serves the peer RPCs: each handler first resolves the caller's peer id from its TLS client
 * certificate and checks it against the block list, then works against the shard store, the file
 * system or host callbacks. Shard calls use the optional ShardStore, while manifest and download
 * calls go through the manifest and path-resolving delegates. Change notices and pushed files
 * reach host handlers together with the proven peer id. Ack replies report a refusal or a missing
 * feature as Ok false; authorization and path failures throw RpcException instead.
 */
using Google.Protobuf;
using Grass.Core.Backup;
using Grass.Core.Models;
using Grass.Data.Managers;
using Grass.Transport.Protos;
using Grass.Transport.Security;
using Grpc.Core;

namespace Grass.Transport.Services;

/// <summary>
/// The calls other peers make on this node. Each caller is known by the key in its TLS client
/// certificate, and one on the local block list is refused.
/// </summary>
public class PeerSyncService : GrassPeer.GrassPeerBase
{
    /// <summary>
    /// A 150 KiB file goes out as chunks of 64, 64 and 22 KiB, followed by one empty chunk.
    /// </summary>
    private const int ChunkSize = 64 * 1024;
    private readonly BlockListManager _blockList;
    private readonly ShardStore? _shardStore;
    private readonly Func<IEnumerable<ManifestEntry>> _getManifest;
    private readonly Func<string, string?> _resolveFilePath;
    /// <summary>
    /// Called with path, hash, caller's peer id, version vector and deleted flag, in that order.
    /// </summary>
    private readonly Action<string, string, string, string, bool> _handleRemoteChange;
    private readonly string? _storageRoot;
    /// <summary>
    /// Called with path, hash, caller's peer id, version vector and metadata once the partial file
    /// is written; pushes are declined while this or the storage root is null.
    /// </summary>
    private readonly Func<string, string, string, string, FileMetadataInfo?, Task>? _handlePushedFile;
    private readonly Action<string, string?>? _handlePing;
    /// <summary>
    /// Called with file hash, shard index and byte count after each stored shard.
    /// </summary>
    private readonly Func<string, int, long, Task>? _confirmStorage;

    /// <summary>
    /// Bytes this node holds for other users at most; 0 switches storage off. Until a capacity is
    /// saved, the 100 GB that the Storage and Payments pages show as the default.
    /// </summary>
    public long OfferedCapacityBytes { get; set; } = 100L * 1024 * 1024 * 1024;

    public Action<string>? Log { get; set; }

    internal PeerSyncService(
        BlockListManager blockList,
        ShardStore? shardStore,
        Func<IEnumerable<ManifestEntry>> getManifest,
        Func<string, string?> resolveFilePath,
        Action<string, string, string, string, bool> handleRemoteChange,
        string? storageRoot,
        Func<string, string, string, string, FileMetadataInfo?, Task>? handlePushedFile,
        Action<string, string?>? handlePing,
        Func<string, int, long, Task>? confirmStorage)
    {
        _blockList = blockList;
        _shardStore = shardStore;
        _getManifest = getManifest;
        _resolveFilePath = resolveFilePath;
        _handleRemoteChange = handleRemoteChange;
        _storageRoot = storageRoot;
        _handlePushedFile = handlePushedFile;
        _handlePing = handlePing;
        _confirmStorage = confirmStorage;
    }

    /// <summary>The caller's peer id, proven by its certificate; refused when blocked.</summary>
    private async Task<string> AuthorizeAsync(ServerCallContext context)
    {
        // A missing certificate throws Unauthenticated; every handler calls this first, so refused
        // callers are stopped before any work.
        var certificate = context.GetHttpContext().Connection.ClientCertificate
            ?? throw new RpcException(new Status(StatusCode.Unauthenticated, "A peer certificate is required"));
        var peerId = PeerTlsCredentials.PeerIdOf(certificate);
        if (await _blockList.IsBlockedAsync(peerId))
        {
            Log?.Invoke($"[gRPC] Refused blocked peer {peerId[..8]}...");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Blocked"));
        }
        return peerId;
    }

    public override async Task<Ack> Ping(PingRequest request, ServerCallContext context)
    {
        // The id the certificate proves, not the one the request claims, which anyone can write.
        var peerId = await AuthorizeAsync(context);
        _handlePing?.Invoke(peerId, request.HasCandidatesJson ? request.CandidatesJson : null);
        return new Ack { Ok = true };
    }

    public override async Task<Ack> StoreShard(StoreShardRequest request, ServerCallContext context)
    {
        await AuthorizeAsync(context);
        // With no shard store, the default Ack, whose Ok is false, tells the caller the shard was
        // not taken.
        if (_shardStore == null) return new Ack();
        // A shard stored again replaces its earlier copy, so that copy does not count twice.
        var held = _shardStore.GetTotalStorageUsed() - _shardStore.GetShardSize(request.FileHash, request.ShardIndex);
        if (OfferedCapacityBytes <= 0 || held + request.Data.Length > OfferedCapacityBytes)
            return new Ack();

        await _shardStore.StoreAsync(request.FileHash, request.ShardIndex, request.Data.ToByteArray());
        // Confirmation runs only after the store succeeds, so a refused shard is never confirmed.
        if (_confirmStorage != null)
            await _confirmStorage(request.FileHash, request.ShardIndex, request.Data.Length);
        return new Ack { Ok = true };
    }

    public override async Task<ShardReply> RetrieveShard(ShardKey request, ServerCallContext context)
    {
        await AuthorizeAsync(context);
        var data = _shardStore == null ? null : await _shardStore.RetrieveAsync(request.FileHash, request.ShardIndex);
        // Found stays false both when the shard is missing and when there is no store.
        return data == null ? new ShardReply() : new ShardReply { Found = true, Data = ByteString.CopyFrom(data) };
    }

    /// <summary>True once the shard is not held, whether or not it was.</summary>
    public override async Task<Ack> DeleteShard(ShardKey request, ServerCallContext context)
    {
        await AuthorizeAsync(context);
        _shardStore?.RemoveShard(request.FileHash, request.ShardIndex);
        // Ok is false only when there is no shard store at all.
        return new Ack { Ok = _shardStore != null };
    }

    public override async Task<ManifestReply> GetManifest(ManifestRequest request, ServerCallContext context)
    {
        await AuthorizeAsync(context);
        var reply = new ManifestReply();
        // Mirrors GetManifestAsync on the client: times travel as UTC ticks and the version vector
        // as JSON text.
        reply.Entries.AddRange(_getManifest().Select(e => new ManifestItem
        {
            FilePath = e.FilePath,
            Sha256 = e.Sha256Hash,
            VersionVector = e.VersionVector,
            LastModifiedTicks = e.LastModifiedUtc.Ticks,
            FileSize = e.FileSize,
        }));
        return reply;
    }

    public override async Task DownloadFile(DownloadRequest request, IServerStreamWriter<FileChunk> responseStream, ServerCallContext context)
    {
        await AuthorizeAsync(context);
        // The client turns this NotFound into false and deletes its partial file.
        var fullPath = _resolveFilePath(request.FilePath)
            ?? throw new RpcException(new Status(StatusCode.NotFound, "File not served"));

        // FileShare.Read lets other readers open the file while it streams.
        await using var file = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buffer = new byte[ChunkSize];
        int read;
        do
        {
            read = await file.ReadAsync(buffer, context.CancellationToken);
            // Each chunk carries the full length for progress; because the loop tests read only
            // after writing, the last chunk is empty, and an empty file sends a single empty
            // chunk.
            await responseStream.WriteAsync(new FileChunk { TotalSize = file.Length, Data = ByteString.CopyFrom(buffer, 0, read) });
        } while (read > 0);
    }

    public override async Task<Ack> NotifyChange(ChangeNotice request, ServerCallContext context)
    {
        var peerId = await AuthorizeAsync(context);
        // The proven peer id, not any id in the notice, is passed as the change's origin.
        _handleRemoteChange(request.FilePath, request.Sha256, peerId, request.VersionVector, request.Deleted);
        return new Ack { Ok = true };
    }

    /// <summary>
    /// The bytes land in &lt;storageRoot&gt;/&lt;path&gt;.grass-partial, which the change detector
    /// ignores, and the pushed-file handler decides whether they replace the file.
    /// </summary>
    public override async Task<Ack> PushFile(PushFileRequest request, ServerCallContext context)
    {
        var peerId = await AuthorizeAsync(context);
        if (_storageRoot == null || _handlePushedFile == null) return new Ack();

        // The trailing separator stops a sibling folder sharing the root's prefix, such as
        // C:\Sync2 beside C:\Sync, from passing the prefix test below.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_storageRoot)) + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments, so "../x" under C:\Sync\ becomes C:\x.grass-partial
        // and fails the check.
        var partialPath = Path.GetFullPath(Path.Combine(root, request.FilePath + ".grass-partial"));
        if (!partialPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Path is outside the sync folder"));

        // Creates any missing folders for a nested path such as a/b/c.txt.
        Directory.CreateDirectory(Path.GetDirectoryName(partialPath)!);
        await File.WriteAllBytesAsync(partialPath, request.Data.ToByteArray(), context.CancellationToken);
        var metadata = request.Metadata == null ? null : new FileMetadataInfo
        {
            CreationTimeUtc = new DateTime(request.Metadata.CreationTicks, DateTimeKind.Utc),
            LastWriteTimeUtc = new DateTime(request.Metadata.LastWriteTicks, DateTimeKind.Utc),
            FileAttributes = (FileAttributes)request.Metadata.Attributes,
        };
        // Awaited before replying, so an exception from the handler reaches the pusher as an RPC
        // error instead of Ok.
        await _handlePushedFile(request.FilePath, request.Sha256, peerId, request.VersionVector, metadata);
        return new Ack { Ok = true };
    }
}
