/*
 * Stores file version conflicts in the conflicts table through the shared GrassDatabase and reads
 * them back. RecordConflictAsync adds a row holding the local and remote hashes and the peer that
 * sent the remote version. ResolveAsync only sets the resolved flag, so GetAllAsync still returns
 * those rows while GetUnresolvedAsync and GetUnresolvedCountAsync skip them. Both list queries
 * return the newest first and turn rows into entries through MapConflict.
 */
using Microsoft.Data.Sqlite;
using Grass.Core.Models;

namespace Grass.Data.Managers;

/// <summary>
/// Manages file conflicts between local and remote versions.
/// </summary>
public class ConflictManager
{
    private readonly GrassDatabase _db;

    public ConflictManager(GrassDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Record a conflict when two versions of a file differ.
    /// </summary>
    public async Task RecordConflictAsync(string filePath, string localSha256, string remoteSha256, string remotePeerId)
    {
        await _db.ExecuteAsync(
            """
            INSERT INTO conflicts (file_path, local_version, remote_version, remote_peer_id)
            VALUES (@path, @local, @remote, @peerId)
            """,
            new SqliteParameter("@path", filePath),
            new SqliteParameter("@local", localSha256),
            new SqliteParameter("@remote", remoteSha256),
            new SqliteParameter("@peerId", remotePeerId));
    }

    /// <summary>
    /// Get all unresolved conflicts.
    /// </summary>
    public async Task<List<ConflictEntry>> GetUnresolvedAsync()
    {
        return await _db.QueryAsync(
            "SELECT id, file_path, local_version, remote_version, remote_peer_id, resolved, created_at FROM conflicts WHERE resolved = 0 ORDER BY created_at DESC",
            MapConflict);
    }

    /// <summary>
    /// Get all conflicts (including resolved).
    /// </summary>
    public async Task<List<ConflictEntry>> GetAllAsync()
    {
        return await _db.QueryAsync(
            "SELECT id, file_path, local_version, remote_version, remote_peer_id, resolved, created_at FROM conflicts ORDER BY created_at DESC",
            MapConflict);
    }

    /// <summary>
    /// Mark a conflict as resolved.
    /// </summary>
    public async Task ResolveAsync(int conflictId)
    {
        // An id that matches no row makes this statement change nothing.
        await _db.ExecuteAsync(
            "UPDATE conflicts SET resolved = 1 WHERE id = @id",
            new SqliteParameter("@id", conflictId));
    }

    /// <summary>
    /// Get count of unresolved conflicts.
    /// </summary>
    public async Task<int> GetUnresolvedCountAsync()
    {
        var result = await _db.ExecuteScalarAsync(
            "SELECT COUNT(*) FROM conflicts WHERE resolved = 0");
        // COUNT(*) always yields one row, so an empty table gives 0 here.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Column indexes must follow the SELECT lists above, from 0 for id to 6 for created_at.
    /// Resolved is true only for a stored 1, so a stored 2 would read as false.
    /// </summary>
    private static ConflictEntry MapConflict(Microsoft.Data.Sqlite.SqliteDataReader reader)
    {
        return new ConflictEntry
        {
            Id = reader.GetInt32(0),
            FilePath = reader.GetString(1),
            LocalVersion = reader.GetString(2),
            RemoteVersion = reader.GetString(3),
            RemotePeerId = reader.GetString(4),
            Resolved = reader.GetInt32(5) == 1,
            CreatedAt = DateTime.Parse(reader.GetString(6)),
        };
    }
}
