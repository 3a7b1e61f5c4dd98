/*
 * Holds the full current schema as one SQL script that a new database runs in a single command,
 * along with the version number it represents and the list of its table names. DatabaseInitializer
 * runs the script and records CurrentVersion straight away, so a new database never passes through
 * the numbered migration steps.
 */
using Microsoft.Data.Sqlite;

namespace Grass.Data.Schema;

public static class SchemaBuilder
{
    /// <summary>
    /// Must equal the last step in MigrationRunner, which is 5 here. A new database records this
    /// number and skips the migrations, while an older one climbs to it step by step.
    /// </summary>
    public const int CurrentVersion = 5;

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the script on a database that already has
    /// some tables adds only the missing tables. Existing tables keep their current columns.
    /// </summary>
    public static void CreateAllTables(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = AllTablesSql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// These tables must match the shape older databases reach through migration. Here
    /// backup_shards already has stale_at, shard_hash and the stale_at index from steps 4 and 5,
    /// and conflicts already has remote_peer_id. schema_version has no key, so several rows for the
    /// same version can coexist. The UNIQUE clause on backup_shards allows one row per file hash,
    /// shard index and peer.
    /// </summary>
    public const string AllTablesSql = @"CREATE TABLE IF NOT EXISTS schema_version (
    version     INTEGER NOT NULL,
    applied_at  TEXT    NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE IF NOT EXISTS files (
    path            TEXT    PRIMARY KEY,
    sha256          TEXT    NOT NULL,
    version_vector  TEXT    NOT NULL,
    last_synced     TEXT,
    file_size       INTEGER NOT NULL,
    status          TEXT    NOT NULL DEFAULT 'synced'
);

CREATE TABLE IF NOT EXISTS peers (
    peer_id         TEXT    PRIMARY KEY,
    public_key      BLOB    NOT NULL,
    last_endpoint   TEXT,
    last_seen       TEXT,
    peer_type       TEXT    NOT NULL DEFAULT 'sync',
    nat_type        TEXT
);

CREATE TABLE IF NOT EXISTS sync_queue (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    file_path       TEXT    NOT NULL,
    operation       TEXT    NOT NULL,
    peer_id         TEXT    NOT NULL,
    retry_count     INTEGER NOT NULL DEFAULT 0,
    status          TEXT    NOT NULL DEFAULT 'pending',
    created_at      TEXT    NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE IF NOT EXISTS contacts (
    contact_id      TEXT    PRIMARY KEY,
    first_name      TEXT    NOT NULL,
    last_name       TEXT    NOT NULL,
    email           TEXT    NOT NULL,
    user_id         TEXT,
    status          TEXT    NOT NULL DEFAULT 'pending'
);

CREATE TABLE IF NOT EXISTS shares (
    share_id        TEXT    PRIMARY KEY,
    folder_path     TEXT    NOT NULL,
    shared_by       TEXT    NOT NULL,
    shared_with     TEXT    NOT NULL,
    status          TEXT    NOT NULL DEFAULT 'pending',
    created_at      TEXT    NOT NULL DEFAULT (datetime('now')),
    accepted_at     TEXT
);

CREATE TABLE IF NOT EXISTS conflicts (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    file_path       TEXT    NOT NULL,
    local_version   TEXT    NOT NULL,
    remote_version  TEXT    NOT NULL,
    remote_peer_id  TEXT    NOT NULL DEFAULT '',
    resolved        INTEGER NOT NULL DEFAULT 0,
    created_at      TEXT    NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE IF NOT EXISTS file_versions (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    path            TEXT    NOT NULL,
    sha256          TEXT    NOT NULL,
    version_vector  TEXT    NOT NULL,
    stored_at       TEXT    NOT NULL,
    created_at      TEXT    NOT NULL DEFAULT (datetime('now')),
    file_size       INTEGER NOT NULL,
    metadata_json   TEXT
);

CREATE TABLE IF NOT EXISTS trash (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    path            TEXT    NOT NULL,
    sha256          TEXT    NOT NULL,
    stored_at       TEXT    NOT NULL,
    deleted_at      TEXT    NOT NULL DEFAULT (datetime('now')),
    file_size       INTEGER NOT NULL,
    deleted_by_peer TEXT
);

CREATE TABLE IF NOT EXISTS blocked_peers (
    peer_id         TEXT    PRIMARY KEY,
    blocked_at      TEXT    NOT NULL DEFAULT (datetime('now')),
    reason          TEXT
);

CREATE TABLE IF NOT EXISTS stun_servers (
    address         TEXT    PRIMARY KEY,
    fetched_at      TEXT    NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE IF NOT EXISTS backup_shards (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    file_hash       TEXT    NOT NULL,
    shard_index     INTEGER NOT NULL,
    peer_id         TEXT    NOT NULL,
    shard_size      INTEGER NOT NULL,
    status          TEXT    NOT NULL DEFAULT 'pending',
    created_at      TEXT    NOT NULL DEFAULT (datetime('now')),
    verified_at     TEXT,
    stale_at        TEXT,
    shard_hash      TEXT,
    UNIQUE(file_hash, shard_index, peer_id)
);

CREATE INDEX IF NOT EXISTS idx_backup_shards_file_hash ON backup_shards(file_hash);
CREATE INDEX IF NOT EXISTS idx_backup_shards_peer ON backup_shards(peer_id);
CREATE INDEX IF NOT EXISTS idx_backup_shards_stale ON backup_shards(stale_at);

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

    /// <summary>
    /// Lists the 14 tables the script creates, in script order. The list is a separate literal, so
    /// adding a table means updating both the list and the script.
    /// </summary>
    public static readonly string[] TableNames =
    [
        "schema_version", "files", "peers", "sync_queue", "contacts",
        "shares", "conflicts", "file_versions", "trash", "blocked_peers",
        "stun_servers", "backup_shards", "settings", "sync_filters"
    ];
}
