using Microsoft.Data.Sqlite;

namespace Grass.Data.Managers;

/// <summary>
/// Manages the local block list for anti-abuse.
/// </summary>
public class BlockListManager
{
    private readonly GrassDatabase _db;

    public BlockListManager(GrassDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Block a peer by ID.
    /// </summary>
    public async Task BlockPeerAsync(string peerId, string? reason = null)
    {
        // Upsert keyed on peer_id: blocking an already blocked peer never adds a second row; it
        // replaces the reason (with null when none is given) and resets blocked_at to the current
        // time, moving the peer to the top of the list.
        await _db.ExecuteAsync(
            """
            INSERT INTO blocked_peers (peer_id, reason)
            VALUES (@id, @reason)
            ON CONFLICT(peer_id) DO UPDATE SET
                reason = @reason,
                blocked_at = datetime('now')
            """,
            new SqliteParameter("@id", peerId),
            new SqliteParameter("@reason", (object?)reason ?? DBNull.Value));
    }

    /// <summary>
    /// Unblock a peer.
    /// </summary>
    public async Task UnblockPeerAsync(string peerId)
    {
        // Unblocking a peer that is not in the list deletes nothing and is not an error.
        await _db.ExecuteAsync(
            "DELETE FROM blocked_peers WHERE peer_id = @id",
            new SqliteParameter("@id", peerId));
    }

    /// <summary>
    /// Check if a peer is blocked.
    /// </summary>
    public async Task<bool> IsBlockedAsync(string peerId)
    {
        var result = await _db.ExecuteScalarAsync(
            "SELECT COUNT(*) FROM blocked_peers WHERE peer_id = @id",
            new SqliteParameter("@id", peerId));
        // Any count above zero means blocked, so the check stays true even if more than one row
        // matched.
        return Convert.ToInt32(result) > 0;
    }

    /// <summary>
    /// Get all blocked peers.
    /// </summary>
    public async Task<List<BlockedPeerInfo>> GetBlockedPeersAsync()
    {
        // Newest blocks come first; blocked_at is read back as text and parsed, so it must stay in
        // a format DateTime.Parse accepts.
        return await _db.QueryAsync(
            "SELECT peer_id, blocked_at, reason FROM blocked_peers ORDER BY blocked_at DESC",
            reader => new BlockedPeerInfo
            {
                PeerId = reader.GetString(0),
                BlockedAt = DateTime.Parse(reader.GetString(1)),
                Reason = reader.IsDBNull(2) ? null : reader.GetString(2),
            });
    }

    /// <summary>
    /// Get count of blocked peers.
    /// </summary>
    public async Task<int> GetBlockedCountAsync()
    {
        // Counts all rows, so it matches the length of GetBlockedPeersAsync when nothing changes
        // in between.
        var result = await _db.ExecuteScalarAsync(
            "SELECT COUNT(*) FROM blocked_peers");
        return Convert.ToInt32(result);
    }
}
