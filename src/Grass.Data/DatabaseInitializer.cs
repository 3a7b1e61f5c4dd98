/*
 * Opens the keyed database at a path and brings its schema up to date, building every table for a
 * new file or running pending migrations for an existing one.
 */
using Grass.Data.Schema;

namespace Grass.Data;

public class DatabaseInitializer
{
    private readonly string _dbPath;
    private readonly byte[] _encryptionKey;

    public DatabaseInitializer(string dbPath, byte[] encryptionKey)
    {
        _dbPath = dbPath;
        _encryptionKey = encryptionKey;
    }

    public GrassDatabase Initialize()
    {
        var db = new GrassDatabase(_dbPath, _encryptionKey);
        // This check runs before the first connection opens, because opening in ReadWriteCreate
        // mode creates the file.
        var isNewDb = !File.Exists(_dbPath) || new FileInfo(_dbPath).Length == 0;

        using var conn = db.CreateConnection();

        if (isNewDb)
        {
            SchemaBuilder.CreateAllTables(conn);
            MigrationRunner.SetVersion(conn, SchemaBuilder.CurrentVersion);
        }
        else
        {
            MigrationRunner.ApplyPendingMigrations(conn);
        }

        return db;
    }
}
