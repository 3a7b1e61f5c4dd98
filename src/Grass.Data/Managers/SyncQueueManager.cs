using Microsoft.Data.Sqlite;
using Grass.Core.Models;

namespace Grass.Data.Managers;

public class SyncQueueManager
{
    /// <summary>
    /// After the fifth failure (retry_count reaches 5) MarkFailedAsync sets the row to 'failed'.
    /// DequeueAsync only picks 'pending' rows, so a failed item stays put until
    /// ResetFailedForPeerAsync or cleanup.
    /// </summary>
    private const int MaxRetries = 5;
    private readonly GrassDatabase _db;

    public SyncQueueManager(GrassDatabase db)
    {
        _db = db;
    }

    public async Task EnqueueAsync(string filePath, string operation, string peerId)
    {
        await _db.ExecuteAsync(
            "INSERT INTO sync_queue (file_path, operation, peer_id) VALUES (@path, @op, @peer)",
            new SqliteParameter("@path", filePath),
            new SqliteParameter("@op", operation),
            new SqliteParameter("@peer", peerId));
    }

    /// <summary>
    /// Dequeue the next pending item using an entirely explicit connection/command
    /// pair so that no stale <see cref="SqliteDataReader"/> can hold the connection
    /// open when we try to write back the status change.
    /// </summary>
    public async Task<SyncQueueItem?> DequeueAsync()
    {
        using var conn = _db.CreateConnection();

        // ── Step 1: SELECT on a dedicated command ──
        using var selectCmd = conn.CreateCommand();
        // Takes the lowest pending id, so items come out in the order they were enqueued.
        selectCmd.CommandText = "SELECT id, file_path, operation, peer_id, retry_count, status, created_at FROM sync_queue WHERE status = 'pending' ORDER BY id LIMIT 1";
        using var reader = await selectCmd.ExecuteReaderAsync();

        // Returns null when no row is pending.
        if (!await reader.ReadAsync())
            return null;

        // Status is set to 'processing' up front so the returned item matches the row after the
        // UPDATE below. Column 5 is not read.
        var item = new SyncQueueItem
        {
            Id = reader.GetInt64(0),
            FilePath = reader.GetString(1),
            Operation = reader.GetString(2),
            PeerId = reader.GetString(3),
            RetryCount = reader.GetInt32(4),
            Status = "processing",
            CreatedAt = DateTime.Parse(reader.GetString(6)),
        };

        // ── Step 2: close the reader BEFORE writing ──
        reader.Close();

        // ── Step 3: UPDATE on a fresh command ──
        using var updateCmd = conn.CreateCommand();
        updateCmd.CommandText = "UPDATE sync_queue SET status = 'processing' WHERE id = @id";
        updateCmd.Parameters.Add(new SqliteParameter("@id", item.Id));
        await updateCmd.ExecuteNonQueryAsync();

        _db.Log?.Invoke($"[DB] UPDATE sync_queue SET status = 'processing' WHERE id = {item.Id}");

        return item;
    }

    /// <summary>Remove a completed item from the queue.</summary>
    public async Task MarkCompleteAsync(long id)
    {
        // A completed item is deleted outright, not kept with a done status.
        await _db.ExecuteAsync(
            "DELETE FROM sync_queue WHERE id = @id",
            new SqliteParameter("@id", id));
    }

    /// <summary>Explicitly mark an item as processing (e.g. re-enqueue after early failure).</summary>
    public async Task MarkProcessingAsync(long id)
    {
        await _db.ExecuteAsync(
            "UPDATE sync_queue SET status = 'processing' WHERE id = @id",
            new SqliteParameter("@id", id));
    }

    /// <summary>Revert a dequeued item back to 'pending' so it can be re-processed later.</summary>
    public async Task RevertToPendingAsync(long id)
    {
        // Leaves retry_count untouched, so reverting does not use up the retry budget.
        await _db.ExecuteAsync(
            "UPDATE sync_queue SET status = 'pending' WHERE id = @id",
            new SqliteParameter("@id", id));
    }

    /// <summary>
    /// Increment retry count and revert status to 'pending' (or 'failed' when
    /// the retry budget is exhausted).
    /// </summary>
    public async Task MarkFailedAsync(long id)
    {
        // Use an explicit command on a dedicated connection (same safety pattern
        // as DequeueAsync) to guarantee no reader contention.
        using var conn = _db.CreateConnection();
        using var cmd = conn.CreateCommand();
        // Both retry_count references in SET read the value before the update, so the CASE repeats
        // the +1. From 4, the count becomes 5 and 5 >= 5 gives 'failed'; from 3, it becomes 4 and
        // the row goes back to 'pending'. MaxRetries is a constant built into the text, and the id
        // stays a parameter.
        cmd.CommandText = $"""
            UPDATE sync_queue
            SET retry_count = retry_count + 1,
                status = CASE WHEN retry_count + 1 >= {MaxRetries} THEN 'failed' ELSE 'pending' END
            WHERE id = @id
            """;
        cmd.Parameters.Add(new SqliteParameter("@id", id));
        await cmd.ExecuteNonQueryAsync();

        _db.Log?.Invoke($"[DB] UPDATE sync_queue SET retry_count+1, status=pending/failed WHERE id = {id}");
    }

    public async Task<List<SyncQueueItem>> GetPendingAsync()
    {
        return await _db.QueryAsync(
            "SELECT id, file_path, operation, peer_id, retry_count, status, created_at FROM sync_queue WHERE status = 'pending' ORDER BY id",
            reader => new SyncQueueItem
            {
                Id = reader.GetInt64(0),
                FilePath = reader.GetString(1),
                Operation = reader.GetString(2),
                PeerId = reader.GetString(3),
                RetryCount = reader.GetInt32(4),
                Status = reader.GetString(5),
                CreatedAt = DateTime.Parse(reader.GetString(6)),
            });
    }

    /// <summary>Reset failed items for a specific peer back to pending.</summary>
    public async Task ResetFailedForPeerAsync(string peerIdPattern)
    {
        // The text is wrapped in %, so it matches any peer id that contains it. retry_count goes
        // back to 0, which restores the full retry budget.
        await _db.ExecuteAsync(
            "UPDATE sync_queue SET status = 'pending', retry_count = 0 WHERE status = 'failed' AND peer_id LIKE @pattern",
            new SqliteParameter("@pattern", "%" + peerIdPattern + "%"));
    }

    /// <summary>Remove items older than <paramref name="maxAgeDays"/> days.</summary>
    public async Task CleanupOldItemsAsync(int maxAgeDays = 7)
    {
        // The cutoff is formatted like created_at (SQLite's UTC "yyyy-MM-dd HH:mm:ss"), since the
        // two are compared as text.
        var cutoff = DateTime.UtcNow.AddDays(-maxAgeDays).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        await _db.ExecuteAsync(
            "DELETE FROM sync_queue WHERE created_at < @cutoff",
            new SqliteParameter("@cutoff", cutoff));
    }
}
