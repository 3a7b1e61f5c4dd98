/*
 * Records known peers in the peers table, one row per peer_id. Each row holds a public key, last
 * endpoint, last-seen time, peer type and NAT type. Peers enter through two upserts.
 * AddOrUpdatePeerAsync is for peers with a known key. AddOrUpdateDiscoveredPeerAsync is for
 * devices found by endpoint: it inserts them with an empty key and type 'device'. Every read
 * selects the same six columns so MapPeer can read them by position.
 */
using Microsoft.Data.Sqlite;
using Grass.Core.Models;

namespace Grass.Data.Managers;

/// <summary>
/// CRUD operations for known peers. All queries use parameterized inputs.
/// </summary>
public class PeerManager
{
    private readonly GrassDatabase _db;

    public PeerManager(GrassDatabase db)
    {
        _db = db;
    }

    public async Task AddOrUpdatePeerAsync(string peerId, byte[] publicKey, string? endpoint = null)
    {
        // On conflict, the key is always overwritten. The endpoint goes through COALESCE, so a
        // null endpoint leaves the earlier one in place. last_seen comes from SQLite's
        // datetime('now'), which is UTC text.
        await _db.ExecuteAsync(
            """
            INSERT INTO peers (peer_id, public_key, last_endpoint, last_seen)
            VALUES (@id, @key, @endpoint, datetime('now'))
            ON CONFLICT(peer_id) DO UPDATE SET
                public_key = @key,
                last_endpoint = COALESCE(@endpoint, last_endpoint),
                last_seen = datetime('now')
            """,
            new SqliteParameter("@id", peerId),
            new SqliteParameter("@key", publicKey),
            new SqliteParameter("@endpoint", (object?)endpoint ?? DBNull.Value));
    }

    public async Task<PeerRecord?> GetPeerAsync(string peerId)
    {
        return (await _db.QueryAsync(
            "SELECT peer_id, public_key, last_endpoint, last_seen, peer_type, nat_type FROM peers WHERE peer_id = @id",
            MapPeer,
            new SqliteParameter("@id", peerId))).FirstOrDefault();
    }

    public async Task<PeerRecord?> GetPeerByPublicKeyAsync(byte[] publicKey)
    {
        // The key bytes must match exactly. If several peers share a key, the first row returned
        // is used.
        return (await _db.QueryAsync(
            "SELECT peer_id, public_key, last_endpoint, last_seen, peer_type, nat_type FROM peers WHERE public_key = @key",
            MapPeer,
            new SqliteParameter("@key", publicKey))).FirstOrDefault();
    }

    public async Task<List<PeerRecord>> GetAllPeersAsync()
    {
        return await _db.QueryAsync(
            "SELECT peer_id, public_key, last_endpoint, last_seen, peer_type, nat_type FROM peers",
            MapPeer);
    }

    public async Task RemovePeerAsync(string peerId)
    {
        await _db.ExecuteAsync(
            "DELETE FROM peers WHERE peer_id = @id",
            new SqliteParameter("@id", peerId));
    }

    public async Task<bool> IsKnownPeerAsync(byte[] publicKey)
    {
        // The result is true when at least one row holds exactly these key bytes.
        var count = Convert.ToInt32(await _db.ExecuteScalarAsync(
            "SELECT COUNT(*) FROM peers WHERE public_key = @key",
            new SqliteParameter("@key", publicKey)));
        return count > 0;
    }

    /// <summary>
    /// Adds or updates a discovered device peer. Sets last_seen to now.
    /// </summary>
    public async Task AddOrUpdateDiscoveredPeerAsync(string peerId, string endpoint)
    {
        // On conflict, only the endpoint and last_seen are refreshed. An existing peer's key and
        // peer_type stay as they were.
        await _db.ExecuteAsync(
            """
            INSERT INTO peers (peer_id, public_key, last_endpoint, last_seen, peer_type)
            VALUES (@id, X'', @endpoint, datetime('now'), 'device')
            ON CONFLICT(peer_id) DO UPDATE SET
                last_endpoint = @endpoint,
                last_seen = datetime('now')
            """,
            new SqliteParameter("@id", peerId),
            new SqliteParameter("@endpoint", endpoint));
    }

    /// <summary>
    /// Updates a peer's NAT type.
    /// </summary>
    public async Task UpdateNatTypeAsync(string peerId, string natType)
    {
        // If no row has the id, nothing is updated and no error is raised.
        await _db.ExecuteAsync(
            "UPDATE peers SET nat_type = @nat WHERE peer_id = @id",
            new SqliteParameter("@nat", natType),
            new SqliteParameter("@id", peerId));
    }

    public async Task<int> GetPeerCountAsync()
    {
        return Convert.ToInt32(await _db.ExecuteScalarAsync("SELECT COUNT(*) FROM peers"));
    }

    /// <summary>
    /// DateTime.Parse reads datetime('now') text as a DateTime of unspecified kind, even though the
    /// value is UTC. peer_type is read as a non-null string. public_key is cast from the reader's
    /// indexer to byte[].
    /// </summary>
    private static PeerRecord MapPeer(SqliteDataReader reader)
    {
        return new PeerRecord
        {
            PeerId = reader.GetString(0),
            PublicKey = (byte[])reader[1],
            LastEndpoint = reader.IsDBNull(2) ? null : reader.GetString(2),
            LastSeen = reader.IsDBNull(3) ? null : DateTime.Parse(reader.GetString(3)),
            PeerType = reader.GetString(4),
            NatType = reader.IsDBNull(5) ? null : reader.GetString(5)
        };
    }
}
