/*
 * Stores string settings by key in the settings table. The long helpers format and parse through
 * the same text value.
 */
using Microsoft.Data.Sqlite;

namespace Grass.Data.Managers;

/// <summary>
/// Key-value settings store backed by SQLite.
/// </summary>
public class SettingsManager
{
    private readonly GrassDatabase _db;

    public SettingsManager(GrassDatabase db)
    {
        _db = db;
    }

    public async Task<string?> GetAsync(string key)
    {
        var result = await _db.ExecuteScalarAsync(
            "SELECT value FROM settings WHERE key = @key",
            new SqliteParameter("@key", key));
        // ExecuteScalar gives null when no row matches and DBNull when the value is NULL. Both
        // cases come back as null.
        return result is DBNull or null ? null : result.ToString();
    }

    public async Task<long> GetLongAsync(string key, long defaultValue = 0)
    {
        var value = await GetAsync(key);
        // A stored "42" gives 42, while "abc" or a missing key gives defaultValue.
        return value is not null && long.TryParse(value, out var result) ? result : defaultValue;
    }

    public async Task SetAsync(string key, string value)
    {
        // The upsert keeps one row per key and refreshes updated_at on every write.
        await _db.ExecuteAsync(
            """
            INSERT INTO settings (key, value, updated_at)
            VALUES (@key, @value, datetime('now'))
            ON CONFLICT(key) DO UPDATE SET
                value = @value,
                updated_at = datetime('now')
            """,
            new SqliteParameter("@key", key),
            new SqliteParameter("@value", value));
    }

    public Task SetLongAsync(string key, long value) => SetAsync(key, value.ToString());
}
