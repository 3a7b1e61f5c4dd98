/*
 * Wraps a SQLite file behind one connection string built from its path and key. ExecuteAsync,
 * ExecuteScalarAsync and QueryAsync each open a fresh connection through CreateConnection, bind
 * the parameters, run the SQL and dispose the connection before returning. Only ExecuteAsync
 * writes to the optional Log callback.
 */
using Microsoft.Data.Sqlite;

namespace Grass.Data;

public class GrassDatabase : IDisposable
{
    private readonly string _connectionString;
    private bool _disposed;

    public Action<string>? Log { get; set; }

    public GrassDatabase(string dbPath, byte[] encryptionKey)
    {
        // The raw key bytes are turned into an uppercase hex string and passed as the connection's
        // Password.
        var hexKey = Convert.ToHexString(encryptionKey);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = hexKey
        };
        _connectionString = builder.ToString();
    }

    public SqliteConnection CreateConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Makes SQLite wait up to 5000 ms for a lock held by another connection before reporting
        // the database busy. This matters because every call opens its own connection.
        cmd.CommandText = "PRAGMA busy_timeout = 5000;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    public async Task<int> ExecuteAsync(string sql, params SqliteParameter[] parameters)
    {
        if (Log != null)
        {
            // Appends each parameter as name=value after a bar, for example " | @id=7", or nothing
            // when there are no parameters.
            var paramInfo = parameters.Length > 0 ? " | " + string.Join(", ", parameters.Select(p => $"{p.ParameterName}={p.Value}")) : "";
            Log?.Invoke($"[DB] {sql}{paramInfo}");
        }
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var p in parameters)
            cmd.Parameters.Add(p);
        return await cmd.ExecuteNonQueryAsync();
    }

    public async Task<object?> ExecuteScalarAsync(string sql, params SqliteParameter[] parameters)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var p in parameters)
            cmd.Parameters.Add(p);
        return await cmd.ExecuteScalarAsync();
    }

    public async Task<List<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> map, params SqliteParameter[] parameters)
    {
        var results = new List<T>();
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var p in parameters)
            cmd.Parameters.Add(p);
        // map runs once per row while the reader sits on that row, so it must copy values out
        // rather than keep the reader.
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(map(reader));
        return results;
    }

    /// <summary>
    /// The instance holds no open connection, because each call disposes its own, so this only
    /// records that disposal happened.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
