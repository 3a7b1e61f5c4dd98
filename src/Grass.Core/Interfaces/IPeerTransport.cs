using Grass.Core.Models;

namespace Grass.Core.Interfaces;

/// <summary>
/// Calls to another peer. An endpoint is either "peerId@host:port", which pins the remote identity
/// to that peer id, or a bare "host:port", which accepts any Grass peer.
/// </summary>
public interface IPeerTransport
{
    /// <summary>Pings and hands the remote peer our candidates, so it can reach us back.</summary>
    Task<bool> PingAsync(string peerUri, string localPeerId, string? candidatesJson, CancellationToken ct);

    Task<bool> PingAsync(string peerUri, string localPeerId, CancellationToken ct);

    /// <summary>False when the peer refused the shard, for example when it has no room.</summary>
    Task<bool> StoreShardAsync(string endpoint, string fileHash, int shardIndex, int totalShards, byte[] shardData, CancellationToken ct);

    /// <summary>Null when the peer does not hold the shard; throws when the peer cannot be reached.</summary>
    Task<byte[]?> RetrieveShardAsync(string endpoint, string fileHash, int shardIndex, CancellationToken ct);

    Task<bool> DeleteShardAsync(string endpoint, string fileHash, int shardIndex, CancellationToken ct);

    Task<List<ManifestEntry>> GetManifestAsync(string endpoint, CancellationToken ct);

    /// <summary>
    /// Writes the peer's copy of a synced file to destinationPath; false when the peer refused it.
    /// </summary>
    Task<bool> DownloadFileAsync(string endpoint, string filePath, string destinationPath, IProgress<TransferProgress>? progress, CancellationToken ct);

    /// <summary>Tells the peer a file changed or was deleted here, so it can fetch or delete it.</summary>
    Task<bool> NotifyChangeAsync(string endpoint, string filePath, string sha256, string versionVector, bool deleted, CancellationToken ct);

    /// <summary>Sends a file's contents, which the peer applies by version vector.</summary>
    Task<bool> PushFileAsync(string endpoint, string filePath, string sha256, string versionVector, byte[] data, FileMetadataInfo? metadata, CancellationToken ct);
}
