/*
 * Checks the encrypted SQLite database. A fresh one holds every table at the current schema
 * version and lacks the plain SQLite header. A different key cannot open it, and an old version-3
 * schema is migrated forward by DatabaseInitializer. The migration test builds the old tables by
 * hand over an encrypted connection, then initializes the database and inspects the upgraded
 * columns and tables.
 */
using Grass.Data;
using Grass.Data.Schema;
using Microsoft.Data.Sqlite;

namespace Grass.Tests;

public class DatabaseTests : IDisposable
{
    private readonly TempDatabase _temp = new();
    /// <summary>
    /// This fixed key must differ from the temp database's own key for the wrong-key test to fail
    /// to open the file.
    /// </summary>
    private readonly byte[] _key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task NewDatabaseIsEncryptedWithAllTablesAtCurrentVersion()
    {
        var path = Path.Combine(_temp.Dir, "grass.db");
        var db = _temp.Db;

        using var conn = db.CreateConnection();
        Assert.Equal(SchemaBuilder.CurrentVersion, MigrationRunner.GetCurrentVersion(conn));
        var tables = await db.QueryAsync("SELECT name FROM sqlite_master WHERE type = 'table'", r => r.GetString(0));
        // Except leaves any expected table the database lacks, so an empty result means none is
        // missing.
        Assert.Empty(SchemaBuilder.TableNames.Except(tables));
        // An encrypted file does not start with SQLite's plain-text header.
        Assert.DoesNotContain("SQLite format 3", File.ReadAllText(path));
    }

    [Fact]
    public void WrongKeyCannotOpenTheDatabase()
    {
        // Clears pooled connections so the next open reads the file with the new key instead of
        // reusing an already-keyed connection.
        SqliteConnection.ClearAllPools();

        var other = new GrassDatabase(Path.Combine(_temp.Dir, "grass.db"), _key);
        // Opening with the wrong key fails with SQLite's not-a-database error.
        var ex = Assert.Throws<SqliteException>(() => other.CreateConnection().Dispose());
        Assert.Contains("not a database", ex.Message);
    }

    [Fact]
    public async Task OldSchemaIsMigratedToCurrentVersion()
    {
        // Version 3: backup_shards without stale_at and shard_hash, conflicts without remote_peer_id.
        const string BackupShards = """
            CREATE TABLE backup_shards (id INTEGER PRIMARY KEY AUTOINCREMENT, file_hash TEXT NOT NULL,
                shard_index INTEGER NOT NULL, peer_id TEXT NOT NULL, shard_size INTEGER NOT NULL,
                status TEXT NOT NULL DEFAULT 'pending', created_at TEXT NOT NULL DEFAULT (datetime('now')),
                verified_at TEXT, UNIQUE(file_hash, shard_index, peer_id));
            INSERT INTO backup_shards (file_hash, shard_index, peer_id, shard_size, status) VALUES ('h', 0, 'p', 10, 'stored');
            """;
        // Creates a database with schema_version 3, the old conflicts table and any extra SQL,
        // then runs the initializer and checks it reached the current version.
        GrassDatabase Migrate(string name, string extraSql)
        {
            var path = Path.Combine(_temp.Dir, name);
            // The connection is disposed before initializing, so the initializer opens the file
            // itself.
            using (var conn = new GrassDatabase(path, _key).CreateConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
                    CREATE TABLE schema_version (version INTEGER NOT NULL, applied_at TEXT NOT NULL DEFAULT (datetime('now')));
                    INSERT INTO schema_version (version) VALUES (3);
                    CREATE TABLE conflicts (id INTEGER PRIMARY KEY AUTOINCREMENT, file_path TEXT NOT NULL,
                        local_version TEXT NOT NULL, remote_version TEXT NOT NULL, resolved INTEGER NOT NULL DEFAULT 0,
                        created_at TEXT NOT NULL DEFAULT (datetime('now')));
                    """ + extraSql;
                cmd.ExecuteNonQuery();
            }
            var db = new DatabaseInitializer(path, _key).Initialize();
            using (var conn = db.CreateConnection())
                Assert.Equal(SchemaBuilder.CurrentVersion, MigrationRunner.GetCurrentVersion(conn));
            return db;
        }

        var db = Migrate("old.db", BackupShards);
        // The existing stored row survives, with both added columns null.
        Assert.Equal("stored", await db.ExecuteScalarAsync(
            "SELECT status FROM backup_shards WHERE stale_at IS NULL AND shard_hash IS NULL"));
        // remote_peer_id now exists on conflicts and is empty here, and sync_filters is created
        // empty.
        Assert.Equal(0L, await db.ExecuteScalarAsync("SELECT COUNT(remote_peer_id) FROM conflicts"));
        Assert.Equal(0L, await db.ExecuteScalarAsync("SELECT COUNT(*) FROM sync_filters"));

        // A version-3 database that never had backup_shards gets it, with the later columns.
        db = Migrate("older.db", "");
        Assert.Equal(0L, await db.ExecuteScalarAsync("SELECT COUNT(stale_at) + COUNT(shard_hash) FROM backup_shards"));
    }
}
