/*
 * Moves deleted files out of the sync root into a trash folder and records each one in the trash
 * table, so it can later be restored, purged or aged out. SoftDeleteAsync hashes the file, moves
 * it under a name made from its name, hash prefix and UTC time, adds a trash row and drops the
 * files row. RestoreAsync moves a file back by row id. The purge methods delete the stored file
 * where possible and then its row.
 */
using Grass.Core.Models;
using Grass.Data;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace Grass.SyncEngine;

public class TrashManager
{
    private readonly GrassDatabase _db;
    private readonly string _trashDir;
    private readonly string _syncRoot;

    public TrashManager(GrassDatabase db, string trashDir, string syncRoot)
    {
        _db = db;
        _trashDir = trashDir;
        _syncRoot = syncRoot;
        Directory.CreateDirectory(_trashDir);
    }

    public async Task SoftDeleteAsync(string relativePath, string? peerId = null)
    {
        var fullPath = Path.Combine(_syncRoot, relativePath);
        // A missing file throws instead of returning, so callers learn that nothing was deleted.
        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"File not found: {fullPath}");

        // Hash and size are read here, before the move, while the file is still at its synced
        // path.
        var sha256 = await ComputeSha256Async(fullPath);
        var fileSize = new FileInfo(fullPath).Length;
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
        var shortHash = sha256.Length >= 8 ? sha256[..8] : sha256;
        var originalName = Path.GetFileName(relativePath);
        // For notes.txt the stored name is notes.txt.<first 8 hex chars of the hash>.<UTC stamp>,
        // so repeat deletions of same-named files differ unless content and second both match.
        var trashFileName = $"{originalName}.{shortHash}.{timestamp}";

        var trashStoredPath = Path.Combine(_trashDir, trashFileName);
        File.Move(fullPath, trashStoredPath);

        // The row is written only after the move succeeds, so a failed move leaves no trash entry.
        await _db.ExecuteAsync(
            "INSERT INTO trash (path, sha256, stored_at, file_size, deleted_by_peer)\n" +
            "VALUES (@path, @sha256, @stored, @size, @peer)",
            new SqliteParameter("@path", relativePath),
            new SqliteParameter("@sha256", sha256),
            new SqliteParameter("@stored", trashStoredPath),
            new SqliteParameter("@size", fileSize),
            new SqliteParameter("@peer", (object?)peerId ?? DBNull.Value));

        // The files row is matched case-insensitively, so a path differing only in letter case is
        // still removed.
        await _db.ExecuteAsync(
            "DELETE FROM files WHERE path = @path COLLATE NOCASE",
            new SqliteParameter("@path", relativePath));
    }

    public async Task RestoreAsync(long trashId)
    {
        var entries = await _db.QueryAsync(
            "SELECT id, path, sha256, stored_at, deleted_at, file_size, deleted_by_peer FROM trash WHERE id = @id",
            reader => new TrashEntry
            {
                Id = reader.GetInt64(0),
                Path = reader.GetString(1),
                Sha256 = reader.GetString(2),
                StoredAt = reader.GetString(3),
                DeletedAt = DateTime.Parse(reader.GetString(4)),
                FileSize = reader.GetInt64(5),
                DeletedByPeer = reader.IsDBNull(6) ? null : reader.GetString(6)
            },
            new SqliteParameter("@id", trashId));

        if (entries.Count == 0)
            throw new InvalidOperationException($"Trash entry {trashId} not found");

        var entry = entries[0];
        var targetPath = Path.Combine(_syncRoot, entry.Path);
        var targetDir = Path.GetDirectoryName(targetPath);
        // Parent folders may have gone since the delete, so they are rebuilt before the move.
        if (targetDir != null) Directory.CreateDirectory(targetDir);

        // overwrite: true replaces any file now at the original path with the trashed copy.
        File.Move(entry.StoredAt, targetPath, overwrite: true);

        await _db.ExecuteAsync(
            "DELETE FROM trash WHERE id = @id",
            new SqliteParameter("@id", trashId));
    }

    public async Task PermanentDeleteAsync(long trashId)
    {
        var entries = await _db.QueryAsync(
            "SELECT stored_at FROM trash WHERE id = @id",
            reader => reader.GetString(0),
            new SqliteParameter("@id", trashId));

        if (entries.Count > 0)
        {
            // A failure to delete the stored file is ignored so the row is still removed; an
            // unknown id just runs a delete that matches nothing.
            try { File.Delete(entries[0]); } catch { }
        }

        await _db.ExecuteAsync(
            "DELETE FROM trash WHERE id = @id",
            new SqliteParameter("@id", trashId));
    }

    public async Task RemoveByPathAsync(string relativePath)
    {
        var entries = await _db.QueryAsync(
            "SELECT id, stored_at FROM trash WHERE path = @path",
            reader => new { Id = reader.GetInt64(0), StoredAt = reader.GetString(1) },
            new SqliteParameter("@path", relativePath));

        // Every trash entry for this path is purged, file first and then its row, one at a time.
        foreach (var entry in entries)
        {
            try { File.Delete(entry.StoredAt); } catch { }
            await _db.ExecuteAsync(
                "DELETE FROM trash WHERE id = @id",
                new SqliteParameter("@id", entry.Id));
        }
    }

    public async Task CleanupExpiredAsync(int retentionDays = 30)
    {
        // With the default, the offset is '-30 days', so datetime('now', '-30 days') gives the
        // cutoff and rows deleted at or before it expire.
        var expired = await _db.QueryAsync(
            "SELECT id, stored_at FROM trash WHERE deleted_at <= datetime('now', @offset)",
            reader => new { Id = reader.GetInt64(0), StoredAt = reader.GetString(1) },
            new SqliteParameter("@offset", $"-{retentionDays} days"));

        foreach (var entry in expired)
        {
            try { File.Delete(entry.StoredAt); } catch { }
            await _db.ExecuteAsync(
                "DELETE FROM trash WHERE id = @id",
                new SqliteParameter("@id", entry.Id));
        }
    }

    public async Task<List<TrashEntry>> ListTrashAsync()
    {
        return await _db.QueryAsync(
            "SELECT id, path, sha256, stored_at, deleted_at, file_size, deleted_by_peer FROM trash ORDER BY deleted_at DESC",
            reader => new TrashEntry
            {
                Id = reader.GetInt64(0),
                Path = reader.GetString(1),
                Sha256 = reader.GetString(2),
                StoredAt = reader.GetString(3),
                DeletedAt = DateTime.Parse(reader.GetString(4)),
                FileSize = reader.GetInt64(5),
                DeletedByPeer = reader.IsDBNull(6) ? null : reader.GetString(6)
            });
    }

    private static async Task<string> ComputeSha256Async(string filePath)
    {
        // FileShare.Read lets other readers keep the file open while it is hashed in one
        // sequential pass.
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(fs);
        // Yields 64 lowercase hex characters, whose first eight form the short hash in trash
        // names.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
