/*
 * Stores folder-share records in the SQLite shares table and reads them back. A create writes a
 * row with the caller's status and a database-set created_at. Accept, decline and revoke each
 * change the status of one row, and only accept also stamps accepted_at. Removal deletes the row
 * outright. Every read selects the same seven columns in the same order, because the shared
 * MapShare reads them by position.
 */
using Microsoft.Data.Sqlite;
using Grass.Core.Models;

namespace Grass.Data.Managers;

public class ShareManager
{
    private readonly GrassDatabase _db;

    public ShareManager(GrassDatabase db)
    {
        _db = db;
    }

    public async Task CreateShareAsync(ShareRecord share)
    {
        // created_at comes from SQLite's datetime('now'), which is UTC "yyyy-MM-dd HH:mm:ss" text,
        // and not from share.CreatedAt; accepted_at is not set here.
        await _db.ExecuteAsync(
            """
            INSERT INTO shares (share_id, folder_path, shared_by, shared_with, status, created_at)
            VALUES (@id, @folder, @by, @with, @status, datetime('now'))
            """,
            new SqliteParameter("@id", share.ShareId),
            new SqliteParameter("@folder", share.FolderPath),
            new SqliteParameter("@by", share.SharedBy),
            new SqliteParameter("@with", share.SharedWith),
            new SqliteParameter("@status", share.Status));
    }

    public async Task<ShareRecord?> GetShareAsync(string shareId)
    {
        var shares = await _db.QueryAsync(
            "SELECT share_id, folder_path, shared_by, shared_with, status, created_at, accepted_at FROM shares WHERE share_id = @id",
            MapShare, new SqliteParameter("@id", shareId));
        // FirstOrDefault turns an empty result into null when no share has this id.
        return shares.FirstOrDefault();
    }

    public async Task<List<ShareRecord>> GetSharesByUserAsync(string userId)
    {
        // A share shows up whether the user sent it or received it, and the newest come first.
        return await _db.QueryAsync(
            "SELECT share_id, folder_path, shared_by, shared_with, status, created_at, accepted_at FROM shares WHERE shared_by = @userId OR shared_with = @userId ORDER BY created_at DESC",
            MapShare, new SqliteParameter("@userId", userId));
    }

    public async Task<List<ShareRecord>> GetPendingSharesAsync(string userId)
    {
        // Only incoming shares are returned here, so pending shares the user sent are left out.
        return await _db.QueryAsync(
            "SELECT share_id, folder_path, shared_by, shared_with, status, created_at, accepted_at FROM shares WHERE shared_with = @userId AND status = 'pending' ORDER BY created_at DESC",
            MapShare, new SqliteParameter("@userId", userId));
    }

    public async Task<List<ShareRecord>> GetActiveSharesAsync(string userId)
    {
        return await _db.QueryAsync(
            "SELECT share_id, folder_path, shared_by, shared_with, status, created_at, accepted_at FROM shares WHERE (shared_by = @userId OR shared_with = @userId) AND status = 'accepted' ORDER BY created_at DESC",
            MapShare, new SqliteParameter("@userId", userId));
    }

    public async Task AcceptShareAsync(string shareId)
    {
        // The current status is not checked first, so a declined or revoked share can still become
        // accepted; an unknown id matches zero rows.
        await _db.ExecuteAsync(
            "UPDATE shares SET status = 'accepted', accepted_at = datetime('now') WHERE share_id = @id",
            new SqliteParameter("@id", shareId));
    }

    public async Task DeclineShareAsync(string shareId)
    {
        // accepted_at is left untouched by decline and revoke, so a revoked share that was once
        // accepted keeps its acceptance time.
        await _db.ExecuteAsync(
            "UPDATE shares SET status = 'declined' WHERE share_id = @id",
            new SqliteParameter("@id", shareId));
    }

    public async Task RevokeShareAsync(string shareId)
    {
        await _db.ExecuteAsync(
            "UPDATE shares SET status = 'revoked' WHERE share_id = @id",
            new SqliteParameter("@id", shareId));
    }

    public async Task RemoveShareAsync(string shareId)
    {
        // Unlike RevokeShareAsync, which keeps the row, this removes the share from every query.
        await _db.ExecuteAsync(
            "DELETE FROM shares WHERE share_id = @id",
            new SqliteParameter("@id", shareId));
    }

    /// <summary>
    /// Fields are read by ordinal 0–6, so each SELECT above must keep this column order. Timestamps
    /// from datetime('now') parse as UTC wall-clock values with DateTimeKind.Unspecified.
    /// </summary>
    private static ShareRecord MapShare(SqliteDataReader reader)
    {
        return new ShareRecord
        {
            ShareId = reader.GetString(0),
            FolderPath = reader.GetString(1),
            SharedBy = reader.GetString(2),
            SharedWith = reader.GetString(3),
            Status = reader.GetString(4),
            CreatedAt = DateTime.Parse(reader.GetString(5)),
            AcceptedAt = reader.IsDBNull(6) ? null : DateTime.Parse(reader.GetString(6)),
        };
    }
}
