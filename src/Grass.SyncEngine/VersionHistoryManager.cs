/*
 * Keeps copies of synced files so earlier content can be brought back. SaveVersionAsync copies the
 * current file into the history folder and records its hash, size, stored path and captured
 * metadata in file_versions. ListVersionsAsync and RestoreVersionAsync read those rows. Restoring
 * first saves whatever is at the target path, so a restore can itself be undone.
 * CleanupExpiredAsync removes copies and rows past the retention window.
 */
using Grass.Core.Models;
using Grass.Core.Sync;
using Grass.Data;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace Grass.SyncEngine;

public class VersionHistoryManager
{
    private readonly GrassDatabase _db;
    private readonly string _historyDir;
    private readonly string _syncRoot;

    public VersionHistoryManager(GrassDatabase db, string historyDir, string syncRoot)
    {
        _db = db;
        _historyDir = historyDir;
        _syncRoot = syncRoot;
        Directory.CreateDirectory(_historyDir);
    }

    public async Task SaveVersionAsync(string relativePath)
    {
        var fullPath = Path.Combine(_syncRoot, relativePath);
        // A missing file returns without a copy or a row, so calling this before a path exists
        // does nothing.
        if (!File.Exists(fullPath)) return;

        var sha256 = await ComputeSha256Async(fullPath);
        var fileInfo = new FileInfo(fullPath);
        // Metadata is captured from the live file before copying and is stored as JSON with the
        // row.
        var metadataJson = System.Text.Json.JsonSerializer.Serialize(MetadataPreserver.CaptureMetadata(fullPath));
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
        var shortHash = sha256.Length >= 8 ? sha256[..8] : sha256;
        // Both separator kinds become underscores so the relative path fits in one flat name:
        // docs/a.txt becomes docs_a.txt.
        var pathPrefix = relativePath.Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_');
        var ext = Path.GetExtension(relativePath);
        // The extension is appended again after the stamp, so docs/a.txt is stored as
        // docs_a.txt.<8 hex>.<UTC stamp>.txt.
        var versionFileName = $"{pathPrefix}.{shortHash}.{timestamp}{ext}";
        var storedPath = Path.Combine(_historyDir, versionFileName);

        // When the same path, content and second give the same name, the earlier copy is replaced
        // and a second row points at it.
        File.Copy(fullPath, storedPath, overwrite: true);

        // version_vector is always stored as the literal {}.
        await _db.ExecuteAsync(
            "INSERT INTO file_versions (path, sha256, version_vector, stored_at, file_size, metadata_json)\n" +
            "VALUES (@path, @sha256, @vv, @stored, @size, @meta)",
            new SqliteParameter("@path", relativePath),
            new SqliteParameter("@sha256", sha256),
            new SqliteParameter("@vv", "{}"),
            new SqliteParameter("@stored", storedPath),
            new SqliteParameter("@size", fileInfo.Length),
            new SqliteParameter("@meta", metadataJson));
    }

    public async Task<List<FileVersionEntry>> ListVersionsAsync(string relativePath)
    {
        // Paths match case-insensitively, and the newest versions come first.
        return await _db.QueryAsync(
            "SELECT id, path, sha256, version_vector, stored_at, created_at, file_size, metadata_json FROM file_versions WHERE path = @path COLLATE NOCASE ORDER BY created_at DESC",
            reader => new FileVersionEntry
            {
                Id = reader.GetInt64(0),
                Path = reader.GetString(1),
                Sha256 = reader.GetString(2),
                VersionVector = reader.GetString(3),
                StoredAt = reader.GetString(4),
                CreatedAt = DateTime.Parse(reader.GetString(5)),
                FileSize = reader.GetInt64(6),
                MetadataJson = reader.IsDBNull(7) ? null : reader.GetString(7)
            },
            new SqliteParameter("@path", relativePath));
    }

    public async Task RestoreVersionAsync(long versionId)
    {
        var entries = await _db.QueryAsync(
            "SELECT id, path, sha256, version_vector, stored_at, created_at, file_size, metadata_json FROM file_versions WHERE id = @id",
            reader => new FileVersionEntry
            {
                Id = reader.GetInt64(0),
                Path = reader.GetString(1),
                Sha256 = reader.GetString(2),
                VersionVector = reader.GetString(3),
                StoredAt = reader.GetString(4),
                CreatedAt = DateTime.Parse(reader.GetString(5)),
                FileSize = reader.GetInt64(6),
                MetadataJson = reader.IsDBNull(7) ? null : reader.GetString(7)
            },
            new SqliteParameter("@id", versionId));

        if (entries.Count == 0)
            throw new InvalidOperationException($"Version {versionId} not found");

        var version = entries[0];
        var targetPath = Path.Combine(_syncRoot, version.Path);

        if (File.Exists(targetPath))
        {
            // The current content is saved before it is overwritten, which adds a row, so every
            // restore onto an existing file grows the list.
            await SaveVersionAsync(version.Path);
        }

        var targetDir = Path.GetDirectoryName(targetPath);
        if (targetDir != null) Directory.CreateDirectory(targetDir);

        // Copying rather than moving keeps the stored version, so it can be restored again.
        File.Copy(version.StoredAt, targetPath, overwrite: true);
    }

    public async Task CleanupExpiredAsync(int retentionDays = 30)
    {
        var expired = await _db.QueryAsync(
            "SELECT id, stored_at FROM file_versions WHERE created_at <= datetime('now', @offset)",
            reader => new { Id = reader.GetInt64(0), StoredAt = reader.GetString(1) },
            new SqliteParameter("@offset", $"-{retentionDays} days"));

        foreach (var entry in expired)
        {
            // A failure to delete a stored copy is ignored so its row is still removed.
            try { File.Delete(entry.StoredAt); } catch { }
            await _db.ExecuteAsync(
                "DELETE FROM file_versions WHERE id = @id",
                new SqliteParameter("@id", entry.Id));
        }
    }

    internal static async Task<string> ComputeSha256Async(string filePath)
    {
        // Internal static so other code in the assembly can hash files the same way.
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
