using Microsoft.Data.Sqlite;
using Grass.Core.Backup;
using Grass.Core.Models;

namespace Grass.Data.Managers;

/// <summary>
/// Manages shard assignments for the backup/restore system.
///
/// Tracks which shards (from which file) are stored on which peers,
/// and whether they have been verified.
/// </summary>
public class ShardManager
{
    private readonly GrassDatabase _db;

    public ShardManager(GrassDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Assigns a shard to a peer for storage.
    /// </summary>
    public async Task AssignShardAsync(string fileHash, int shardIndex, string peerId, int shardSize, string? shardHash = null)
    {
        await _db.ExecuteAsync(
            """
            INSERT INTO backup_shards (file_hash, shard_index, peer_id, shard_size, status, shard_hash)
            VALUES (@hash, @index, @peer, @size, 'pending', @shardHash)
            ON CONFLICT(file_hash, shard_index, peer_id) DO UPDATE SET
                shard_size = @size,
                status = 'pending',
                shard_hash = COALESCE(@shardHash, shard_hash),
                created_at = datetime('now')
            """,
            new SqliteParameter("@hash", fileHash),
            new SqliteParameter("@index", shardIndex),
            new SqliteParameter("@peer", peerId),
            new SqliteParameter("@size", shardSize),
            new SqliteParameter("@shardHash", (object?)shardHash ?? DBNull.Value));
    }

    /// <summary>
    /// Updates shard status after storage confirmation or verification.
    /// </summary>
    public async Task UpdateStatusAsync(string fileHash, int shardIndex, string peerId, string status)
    {
        // Only 'verified' stamps verified_at. The appended clause is a fixed literal; status
        // itself stays a parameter.
        var verifiedClause = status == "verified" ? ", verified_at = datetime('now')" : "";
        await _db.ExecuteAsync(
            $"UPDATE backup_shards SET status = @status{verifiedClause} WHERE file_hash = @hash AND shard_index = @index AND peer_id = @peer",
            new SqliteParameter("@status", status),
            new SqliteParameter("@hash", fileHash),
            new SqliteParameter("@index", shardIndex),
            new SqliteParameter("@peer", peerId));
    }

    /// <summary>
    /// Gets all shard assignments for a file.
    /// </summary>
    public async Task<List<ShardAssignment>> GetShardsForFileAsync(string fileHash)
    {
        return await _db.QueryAsync(
            "SELECT id, file_hash, shard_index, peer_id, shard_size, status, created_at, verified_at, shard_hash FROM backup_shards WHERE file_hash = @hash ORDER BY shard_index",
            MapShardAssignment,
            new SqliteParameter("@hash", fileHash));
    }

    /// <summary>
    /// Gets all shards stored on a specific peer.
    /// </summary>
    public async Task<List<ShardAssignment>> GetShardsOnPeerAsync(string peerId)
    {
        return await _db.QueryAsync(
            "SELECT id, file_hash, shard_index, peer_id, shard_size, status, created_at, verified_at, shard_hash FROM backup_shards WHERE peer_id = @peer ORDER BY file_hash, shard_index",
            MapShardAssignment,
            new SqliteParameter("@peer", peerId));
    }

    /// <summary>
    /// Gets the number of stored/verified shards available for a file.
    /// </summary>
    public async Task<int> GetAvailableShardCountAsync(string fileHash)
    {
        // Counts distinct indexes, not rows: shard 3 held on peers A and B counts once.
        return Convert.ToInt32(await _db.ExecuteScalarAsync(
            "SELECT COUNT(DISTINCT shard_index) FROM backup_shards WHERE file_hash = @hash AND status IN ('stored', 'verified')",
            new SqliteParameter("@hash", fileHash)));
    }

    /// <summary>
    /// Checks if a file has enough shards for reconstruction (at least 8).
    /// </summary>
    public async Task<bool> CanReconstructAsync(string fileHash)
    {
        var available = await GetAvailableShardCountAsync(fileHash);
        return available >= ErasureCoding.DataShards;
    }

    /// <summary>
    /// Marks a single shard assignment as stale, recording when it became stale.
    /// </summary>
    public async Task MarkStaleAsync(string fileHash, int shardIndex, string peerId)
    {
        // The status != 'stale' guard keeps the first stale_at, so retention is measured from when
        // the shard first went stale.
        await _db.ExecuteAsync(
            "UPDATE backup_shards SET status = 'stale', stale_at = datetime('now') WHERE file_hash = @hash AND shard_index = @index AND peer_id = @peer AND status != 'stale'",
            new SqliteParameter("@hash", fileHash),
            new SqliteParameter("@index", shardIndex),
            new SqliteParameter("@peer", peerId));
    }

    /// <summary>
    /// Gets all stale shards older than the given retention period (in days).
    /// </summary>
    public async Task<List<ShardAssignment>> GetStaleShardsAsync(int retentionDays)
    {
        // The concatenation builds a modifier such as '-30 days'. The text comparison holds
        // because datetime() output sorts chronologically. Rows with NULL stale_at never match.
        return await _db.QueryAsync(
            "SELECT id, file_hash, shard_index, peer_id, shard_size, status, created_at, verified_at, shard_hash, stale_at FROM backup_shards WHERE status = 'stale' AND stale_at < datetime('now', '-' || @days || ' days')",
            MapShardAssignmentWithStale,
            new SqliteParameter("@days", retentionDays));
    }

    /// <summary>
    /// Removes all shard records for a file.
    /// </summary>
    public async Task RemoveShardsForFileAsync(string fileHash)
    {
        await _db.ExecuteAsync(
            "DELETE FROM backup_shards WHERE file_hash = @hash",
            new SqliteParameter("@hash", fileHash));
    }

    /// <summary>
    /// Marks shards as lost (peer went offline).
    /// </summary>
    public async Task MarkPeerShardsLostAsync(string peerId)
    {
        // Only 'stored' and 'verified' rows become 'lost'; 'pending' and 'stale' rows are left as
        // they are.
        await _db.ExecuteAsync(
            "UPDATE backup_shards SET status = 'lost' WHERE peer_id = @peer AND status IN ('stored', 'verified')",
            new SqliteParameter("@peer", peerId));
    }

    /// <summary>
    /// Removes a specific shard assignment from the database.
    /// </summary>
    public async Task RemoveShardAssignmentAsync(string fileHash, int shardIndex, string peerId)
    {
        await _db.ExecuteAsync(
            "DELETE FROM backup_shards WHERE file_hash = @hash AND shard_index = @index AND peer_id = @peer",
            new SqliteParameter("@hash", fileHash),
            new SqliteParameter("@index", shardIndex),
            new SqliteParameter("@peer", peerId));
    }

    /// <summary>
    /// Gets all distinct file hashes that have stored or verified shards.
    /// </summary>
    public async Task<List<string>> GetAllBackedUpFileHashesAsync()
    {
        return await _db.QueryAsync(
            "SELECT DISTINCT file_hash FROM backup_shards WHERE status IN ('stored', 'verified')",
            reader => reader.GetString(0));
    }

    /// <summary>
    /// Gets file hashes that have fewer than the target number of shards.
    /// </summary>
    public async Task<List<string>> GetUnderReplicatedFilesAsync(int threshold = ErasureCoding.DataShards)
    {
        // Only files with at least one row appear. A file whose rows are all 'lost' counts 0 and
        // is listed, but a file with no rows at all never is. Distinct indexes are counted, so a
        // shard held on two peers counts once.
        return await _db.QueryAsync(
            """
            SELECT file_hash FROM backup_shards
            GROUP BY file_hash
            HAVING COUNT(DISTINCT CASE WHEN status IN ('stored', 'verified') THEN shard_index END) < @threshold
            """,
            reader => reader.GetString(0),
            new SqliteParameter("@threshold", threshold));
    }

    /// <summary>
    /// Checks if any peer has more than 1 shard of any file (unbalanced distribution).
    /// </summary>
    public async Task<bool> HasUnbalancedShardsAsync()
    {
        // LIMIT 1 stops at the first offending (file, peer) group, so the count is only ever 0 or
        // 1.
        var count = Convert.ToInt32(await _db.ExecuteScalarAsync(
            """
            SELECT COUNT(*) FROM (
                SELECT 1 FROM backup_shards
                WHERE status IN ('stored', 'verified')
                GROUP BY file_hash, peer_id
                HAVING COUNT(*) > 1
                LIMIT 1
            )
            """));
        return count > 0;
    }

    /// <summary>
    /// Ordinals follow the shared SELECT column order. created_at is read without a NULL check.
    /// </summary>
    private static ShardAssignment MapShardAssignment(SqliteDataReader reader)
    {
        return new ShardAssignment
        {
            Id = reader.GetInt32(0),
            FileHash = reader.GetString(1),
            ShardIndex = reader.GetInt32(2),
            PeerId = reader.GetString(3),
            ShardSize = reader.GetInt32(4),
            Status = reader.GetString(5),
            CreatedAt = DateTime.Parse(reader.GetString(6)),
            VerifiedAt = reader.IsDBNull(7) ? null : DateTime.Parse(reader.GetString(7)),
            ShardHash = reader.IsDBNull(8) ? null : reader.GetString(8)
        };
    }

    /// <summary>
    /// Reads ordinal 9, so it only suits queries that also select stale_at as the tenth column.
    /// </summary>
    private static ShardAssignment MapShardAssignmentWithStale(SqliteDataReader reader)
    {
        var shard = MapShardAssignment(reader);
        shard.StaleAt = reader.IsDBNull(9) ? null : DateTime.Parse(reader.GetString(9));
        return shard;
    }
}
