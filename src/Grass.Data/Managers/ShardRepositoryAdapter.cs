/*
 * Exposes ShardManager through the IShardRepository interface. Most calls pass straight through.
 * GetShardsForFileAsync copies each assignment into a ShardRecord. RecordShardAsync combines an
 * assignment with a status change.
 */
using Grass.Core.Backup;
namespace Grass.Data.Managers;

/// <summary>
/// Adapter that bridges ShardManager to the IShardRepository interface.
/// </summary>
public class ShardRepositoryAdapter : IShardRepository
{
    private readonly ShardManager _manager;

    public ShardRepositoryAdapter(ShardManager manager)
    {
        _manager = manager;
    }

    public async Task<List<string>> GetUnderReplicatedFilesAsync(int threshold = ErasureCoding.DataShards)
    {
        return await _manager.GetUnderReplicatedFilesAsync(threshold);
    }

    public async Task<List<string>> GetAllBackedUpFileHashesAsync()
    {
        return await _manager.GetAllBackedUpFileHashesAsync();
    }

    public async Task<List<ShardRecord>> GetShardsForFileAsync(string fileHash)
    {
        var assignments = await _manager.GetShardsForFileAsync(fileHash);
        // Only six fields are copied. The row id, the created, verified and stale times are left
        // out.
        return assignments.Select(a => new ShardRecord
        {
            FileHash = a.FileHash,
            ShardIndex = a.ShardIndex,
            PeerId = a.PeerId,
            ShardSize = a.ShardSize,
            Status = a.Status,
            ShardHash = a.ShardHash
        }).ToList();
    }

    public async Task RecordShardAsync(string fileHash, int shardIndex, string peerId, int shardSize, string? shardHash = null)
    {
        // AssignShardAsync writes the row as 'pending', and the next call moves it to 'stored'.
        // The two statements run separately, so if the second fails the row stays 'pending'.
        // Setting 'stored' does not stamp verified_at.
        await _manager.AssignShardAsync(fileHash, shardIndex, peerId, shardSize, shardHash);
        await _manager.UpdateStatusAsync(fileHash, shardIndex, peerId, "stored");
    }

    public async Task RemoveShardAssignmentAsync(string fileHash, int shardIndex, string peerId)
    {
        await _manager.RemoveShardAssignmentAsync(fileHash, shardIndex, peerId);
    }
}
