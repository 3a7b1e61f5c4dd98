/*
 * Keeps a local list of STUN server addresses in stun_servers. Caching replaces the whole list,
 * reads return the addresses in alphabetical order, and a count reports how many are stored.
 */
using Microsoft.Data.Sqlite;

namespace Grass.Data.Managers;

public class StunServerManager
{
    private readonly GrassDatabase _db;

    public StunServerManager(GrassDatabase db)
    {
        _db = db;
    }

    public async Task CacheServersAsync(IEnumerable<string> servers)
    {
        // Clearing first makes each call a full replacement rather than a merge, and an empty
        // input leaves the cache empty.
        await _db.ExecuteAsync("DELETE FROM stun_servers");
        foreach (var server in servers)
        {
            await _db.ExecuteAsync(
                "INSERT OR REPLACE INTO stun_servers (address, fetched_at) VALUES (@addr, datetime('now'))",
                new SqliteParameter("@addr", server));
        }
    }

    public async Task<List<string>> GetCachedServersAsync()
    {
        return await _db.QueryAsync(
            "SELECT address FROM stun_servers ORDER BY address",
            reader => reader.GetString(0));
    }

    public async Task<int> GetServerCountAsync()
    {
        var result = await _db.ExecuteScalarAsync("SELECT COUNT(*) FROM stun_servers");
        // COUNT(*) comes back as a 64-bit value, which is narrowed to int here.
        return Convert.ToInt32(result);
    }
}
