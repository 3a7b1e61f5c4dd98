namespace Grass.Core.Backup;

/// <summary>
/// Where the backup services read and record which peer holds which shard, kept apart from the
/// database layer that implements it.
/// </summary>
public interface IShardRepository
{
    Task<List<string>> GetUnderReplicatedFilesAsync(int threshold = ErasureCoding.DataShards);
    Task<List<string>> GetAllBackedUpFileHashesAsync();
    Task<List<ShardRecord>> GetShardsForFileAsync(string fileHash);
    Task RecordShardAsync(string fileHash, int shardIndex, string peerId, int shardSize, string? shardHash = null);
    Task RemoveShardAssignmentAsync(string fileHash, int shardIndex, string peerId);
}

/// <summary>One shard's placement, as the backup services see it.</summary>
public class ShardRecord
{
    public required string FileHash { get; init; }
    public int ShardIndex { get; init; }
    public required string PeerId { get; init; }
    public int ShardSize { get; init; }

    /// <summary>"pending", "stored" or "verified".</summary>
    public required string Status { get; init; }

    /// <summary>SHA-256 of the whole shard, header included; null for older records.</summary>
    public string? ShardHash { get; init; }
}
