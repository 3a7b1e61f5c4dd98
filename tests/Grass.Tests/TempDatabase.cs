using Grass.Data;
using Microsoft.Data.Sqlite;

namespace Grass.Tests;

/// <summary>A new encrypted database from DatabaseInitializer in its own temp folder.</summary>
public sealed class TempDatabase : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("grass-test-").FullName;
    public GrassDatabase Db { get; }

    public TempDatabase()
    {
        Db = new DatabaseInitializer(Path.Combine(Dir, "grass.db"), new byte[32]).Initialize();
    }

    /// <summary>Moves a row's timestamp column into the past, as if it had been written then.</summary>
    public Task AgeAsync(string table, string column, TimeSpan age) =>
        Db.ExecuteAsync($"UPDATE {table} SET {column} = datetime('now', @offset)",
            new SqliteParameter("@offset", $"-{(long)age.TotalSeconds} seconds"));

    /// <summary>
    /// Tries again for a moment: a disposed engine does not wait for its running operations, and a
    /// late write of theirs opens the database again while the folder is being deleted.
    /// </summary>
    public void Dispose()
    {
        for (var attempt = 1; ; attempt++)
        {
            SqliteConnection.ClearAllPools();
            try
            {
                Directory.Delete(Dir, true);
                return;
            }
            catch (IOException) when (attempt < 5) { Thread.Sleep(200); }
        }
    }
}
