/*
 * Brings an existing database up to SchemaBuilder.CurrentVersion in numbered steps, each checked
 * against the version read once at the start. Versions are stored as appended rows, and the
 * highest one counts.
 */
using Microsoft.Data.Sqlite;

namespace Grass.Data.Schema;

public static class MigrationRunner
{
    /// <summary>
    /// MAX over an empty table yields NULL, which reads as version 0, so a database with no version
    /// rows runs every step.
    /// </summary>
    public static int GetCurrentVersion(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(version) FROM schema_version";
        var result = cmd.ExecuteScalar();
        return (result is DBNull or null) ? 0 : Convert.ToInt32(result);
    }

    /// <summary>
    /// Appends a row rather than updating one, and GetCurrentVersion relies on MAX to pick the
    /// latest.
    /// </summary>
    public static void SetVersion(SqliteConnection conn, int version)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO schema_version (version) VALUES (@v)";
        cmd.Parameters.AddWithValue("@v", version);
        cmd.ExecuteNonQuery();
    }

    public static void ApplyPendingMigrations(SqliteConnection conn)
    {
        var current = GetCurrentVersion(conn);

        // Runs before the numbered steps, so that a database missing tables or columns is
        // repaired, whatever version it reports, before they alter those tables.
        EnsureAllTablesExist(conn);

        // Steps are checked in order against the starting version. For example, a database at 3
        // skips the first two steps and records 4, then 5.
        if (current < 2)
        {
            SetVersion(conn, 2);
        }

        if (current < 3)
        {
            SetVersion(conn, 3);
        }

        if (current < 4)
        {
            // EnsureAllTablesExist has already added this column, so this call finds it and does
            // nothing. The index still has to be created here.
            AddColumnIfMissing(conn, "backup_shards", "stale_at", "TEXT");
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_backup_shards_stale ON backup_shards(stale_at)";
            cmd.ExecuteNonQuery();
            SetVersion(conn, 4);
        }

        if (current < 5)
        {
            AddColumnIfMissing(conn, "backup_shards", "shard_hash", "TEXT");
            SetVersion(conn, 5);
        }
    }

    /// <summary>
    /// Restores four tables and three columns. A backup_shards table created here lacks stale_at
    /// and shard_hash, which the calls below then add.
    /// </summary>
    private static void EnsureAllTablesExist(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS backup_shards (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    file_hash       TEXT    NOT NULL,
    shard_index     INTEGER NOT NULL,
    peer_id         TEXT    NOT NULL,
    shard_size      INTEGER NOT NULL,
    status          TEXT    NOT NULL DEFAULT 'pending',
    created_at      TEXT    NOT NULL DEFAULT (datetime('now')),
    verified_at     TEXT,
    UNIQUE(file_hash, shard_index, peer_id)
);

CREATE INDEX IF NOT EXISTS idx_backup_shards_file_hash ON backup_shards(file_hash);
CREATE INDEX IF NOT EXISTS idx_backup_shards_peer ON backup_shards(peer_id);

CREATE TABLE IF NOT EXISTS blocked_peers (
    peer_id         TEXT    PRIMARY KEY,
    blocked_at      TEXT    NOT NULL DEFAULT (datetime('now')),
    reason          TEXT
);

CREATE TABLE IF NOT EXISTS settings (
    key             TEXT    PRIMARY KEY,
    value           TEXT    NOT NULL,
    updated_at      TEXT    NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE IF NOT EXISTS sync_filters (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    pattern         TEXT    NOT NULL,
    filter_type     TEXT    NOT NULL DEFAULT 'Exclude',
    enabled         INTEGER NOT NULL DEFAULT 1,
    created_at      TEXT    NOT NULL DEFAULT (datetime('now'))
);";
        cmd.ExecuteNonQuery();

        // If the conflicts table itself is missing, both the probe and the ALTER fail, and the
        // exception propagates.
        AddColumnIfMissing(conn, "conflicts", "remote_peer_id", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "backup_shards", "stale_at", "TEXT");
        AddColumnIfMissing(conn, "backup_shards", "shard_hash", "TEXT");
    }

    /// <summary>
    /// Probes by selecting the column with LIMIT 0 and treats any SqliteException as a missing
    /// column. The table, column and definition are pasted into the SQL text, so they must be fixed
    /// identifiers from code.
    /// </summary>
    private static void AddColumnIfMissing(SqliteConnection conn, string table, string column, string definition)
    {
        try
        {
            using var check = conn.CreateCommand();
            check.CommandText = $"SELECT {column} FROM {table} LIMIT 0";
            check.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            using var add = conn.CreateCommand();
            add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
            add.ExecuteNonQuery();
        }
    }
}
