/*
 * Keeps the local file manifest in the files table. Each row holds a path, its SHA-256 hash, a
 * version vector string, a last-synced time, a size and a status. Reads turn rows into
 * ManifestEntry objects. UpsertAsync writes an entry and always sets its status to 'synced'.
 * UpdateStatusAsync and DeleteAsync change or remove rows, matching the path without regard to
 * ASCII case.
 */
using Microsoft.Data.Sqlite;
using Grass.Core.Models;

namespace Grass.Data.Managers;

/// <summary>
/// Manages the local file manifest — tracks files with version vectors.
/// </summary>
public class ManifestManager
{
    private readonly GrassDatabase _db;

    public ManifestManager(GrassDatabase db)
    {
        _db = db;
    }

    public async Task<List<ManifestEntry>> GetAllAsync()
    {
        // Rows marked 'deleted' are skipped. A row whose status is NULL is skipped as well,
        // because the != comparison yields NULL. last_synced is parsed back from the text
        // UpsertAsync writes, and the current time is used when it is NULL. Metadata is not read
        // from any column: it is always filled with the current time and zero attributes.
        return await _db.QueryAsync(
            "SELECT path, sha256, version_vector, last_synced, file_size, status FROM files WHERE status != 'deleted'",
            reader => new ManifestEntry
            {
                FilePath = reader.GetString(0),
                Sha256Hash = reader.GetString(1),
                VersionVector = reader.GetString(2),
                LastModifiedUtc = reader.IsDBNull(3) ? DateTime.UtcNow : DateTime.Parse(reader.GetString(3)).ToUniversalTime(),
                FileSize = reader.GetInt64(4),
                Metadata = new FileMetadataInfo
                {
                    CreationTimeUtc = DateTime.UtcNow,
                    LastWriteTimeUtc = DateTime.UtcNow,
                    FileAttributes = 0
                }
            });
    }

    public async Task<ManifestEntry?> GetByPathAsync(string path)
    {
        // Unlike GetAllAsync, this lookup has no status filter, so it also returns a row marked
        // 'deleted'. The mapping is the same as in GetAllAsync.
        return (await _db.QueryAsync(
            "SELECT path, sha256, version_vector, last_synced, file_size, status FROM files WHERE path = @path COLLATE NOCASE",
            reader => new ManifestEntry
            {
                FilePath = reader.GetString(0),
                Sha256Hash = reader.GetString(1),
                VersionVector = reader.GetString(2),
                LastModifiedUtc = reader.IsDBNull(3) ? DateTime.UtcNow : DateTime.Parse(reader.GetString(3)).ToUniversalTime(),
                FileSize = reader.GetInt64(4),
                Metadata = new FileMetadataInfo
                {
                    CreationTimeUtc = DateTime.UtcNow,
                    LastWriteTimeUtc = DateTime.UtcNow,
                    FileAttributes = 0
                }
            },
            new SqliteParameter("@path", path))).FirstOrDefault();
    }

    public async Task UpsertAsync(ManifestEntry entry)
    {
        // INSERT OR REPLACE replaces any row that conflicts on the table's keys. Any status set
        // earlier by UpdateStatusAsync is therefore reset to 'synced'. The "o" round-trip format
        // keeps the time text parseable by the readers above. Metadata is not stored.
        await _db.ExecuteAsync(
            """
            INSERT OR REPLACE INTO files (path, sha256, version_vector, last_synced, file_size, status)
            VALUES (@path, @sha256, @vv, @lastModified, @size, 'synced')
            """,
            new SqliteParameter("@path", entry.FilePath),
            new SqliteParameter("@sha256", entry.Sha256Hash),
            new SqliteParameter("@vv", entry.VersionVector),
            new SqliteParameter("@lastModified", entry.LastModifiedUtc.ToString("o")),
            new SqliteParameter("@size", entry.FileSize));
    }

    public async Task DeleteAsync(string path)
    {
        // Deleting removes the row outright. By contrast, setting status 'deleted' through
        // UpdateStatusAsync keeps the row, which only hides it from GetAllAsync.
        await _db.ExecuteAsync(
            "DELETE FROM files WHERE path = @path COLLATE NOCASE",
            new SqliteParameter("@path", path));
    }

    public async Task UpdateStatusAsync(string path, string status)
    {
        await _db.ExecuteAsync(
            "UPDATE files SET status = @status WHERE path = @path COLLATE NOCASE",
            new SqliteParameter("@path", path),
            new SqliteParameter("@status", status));
    }
}
