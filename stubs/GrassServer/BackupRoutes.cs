using Grass.Shared.DTOs;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using static GrassServer.GrassServerApp;

namespace GrassServer;

/// <summary>The shard map, backup peers and their marketplace, reputation and retention.</summary>
public static class BackupRoutes
{
    /// <summary>Reports from this many users blacklist a peer.</summary>
    private const int BlacklistReporters = 3;

    public static void Map(RouteGroupBuilder api)
    {
        // A new version of a path makes the entries of its earlier versions stale.
        api.MapPost("/backup/shard-map", (PushShardMapRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
            {
                var mine = s.FileMaps.Where(m => m.UserId == c.Caller().Id).ToList();
                foreach (var older in mine.Where(m => m.Map.RelativePath == r.RelativePath && m.Map.FileHash != r.FileHash && m.Map.Version <= r.Version))
                {
                    older.Map.Entries.ForEach(e => e.IsStale = true);
                    older.Map.UpdatedAt = DateTime.UtcNow;
                }
                var map = mine.FirstOrDefault(m => m.Map.FileHash == r.FileHash)?.Map;
                if (map == null)
                    s.FileMaps.Add(new FileMap { UserId = c.Caller().Id, Map = map = new ShardMapResponse { FileHash = r.FileHash } });
                map.RelativePath = r.RelativePath;
                map.Version = r.Version;
                map.UpdatedAt = DateTime.UtcNow;
                // A re-backup places the file anew: its earlier placements go stale, for the
                // client's cleanup to delete.
                map.Entries.ForEach(e => e.IsStale = true);
                map.Entries.RemoveAll(e => r.Entries.Any(n => n.ShardIndex == e.ShardIndex && n.PeerId == e.PeerId));
                map.Entries.AddRange(r.Entries.Select(e => new ShardMapEntryDto { ShardIndex = e.ShardIndex, PeerId = e.PeerId, ShardSize = e.ShardSize, ShardHash = e.ShardHash }));
            }
            return Results.Ok();
        });

        api.MapGet("/backup/shard-map", (DateTime? since, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return Results.Ok(s.FileMaps.Where(m => m.UserId == c.Caller().Id && (since == null || m.Map.UpdatedAt >= since.Value.ToUniversalTime()))
                    .Select(m => m.Map).ToList());
        });

        api.MapGet("/backup/shard-map/{fileHash}", (string fileHash, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return s.FileMaps.FirstOrDefault(m => m.UserId == c.Caller().Id && m.Map.FileHash == fileHash) is { } map
                    ? Results.Ok(map.Map) : Error(404, "No shard map for that file");
        });

        api.MapDelete("/backup/shard-map/stale", ([FromBody] DeleteStaleShardsRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                foreach (var map in s.FileMaps.Where(m => m.UserId == c.Caller().Id))
                    map.Map.Entries.RemoveAll(e => e.IsStale && r.Entries.Contains(new StaleShardEntry(map.Map.FileHash, e.ShardIndex, e.PeerId)));
            return Results.Ok();
        });

        api.MapPost("/backup/peers/register", async (RegisterBackupPeerRequest r, HttpContext c, ServerState s, IHubContext<PeerHub> hub) =>
        {
            List<string> others;
            lock (s.Lock)
            {
                if (s.BackupPeers.TryGetValue(r.PeerId, out var known) && known.UserId != c.Caller().Id)
                    return Error(403, "That peer belongs to another account");
                var isNew = known == null;
                known ??= s.BackupPeers[r.PeerId] = new BackupPeer { PeerId = r.PeerId, UserId = c.Caller().Id, Registration = r };
                known.Registration = r;
                known.ClientVersion = r.ClientVersion;
                known.LastHeartbeat = DateTime.UtcNow;
                others = isNew ? s.HubPeers.Values.Where(p => p.UserId != c.Caller().Id).Select(p => p.ConnectionId).ToList() : [];
            }
            if (others.Count > 0) await hub.Clients.Clients(others).SendAsync("MarketplacePeerAvailable");
            return Results.Ok();
        });

        api.MapPost("/backup/peers/heartbeat", (HeartbeatRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
            {
                if (!s.BackupPeers.TryGetValue(r.PeerId, out var peer) || peer.UserId != c.Caller().Id) return Error(404, "Register the peer first");
                peer.LastHeartbeat = DateTime.UtcNow;
                peer.UsedBytes = r.UsedBytes;
                peer.ClientVersion = r.ClientVersion ?? peer.ClientVersion;
                return Results.Ok();
            }
        });

        api.MapGet("/backup/peers", (ServerState s) =>
        {
            lock (s.Lock)
                return Results.Ok(s.BackupPeers.Values.Where(p => s.IsOnline(p.PeerId)).Select(p => new BackupPeerResponse
                {
                    PeerId = p.PeerId,
                    Endpoint = p.Registration.Endpoint,
                    NatType = p.Registration.NatType,
                    CapacityBytes = p.Registration.CapacityBytes,
                    UsedBytes = p.UsedBytes,
                    LastHeartbeat = p.LastHeartbeat,
                }).ToList());
        });

        api.MapGet("/backup/peers/my-account", (HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return Results.Ok(s.BackupPeers.Values.Where(p => p.UserId == c.Caller().Id).Select(p => new AccountPeerResponse
                {
                    PeerId = p.PeerId,
                    Endpoint = p.Registration.Endpoint,
                    Status = s.Status(p.PeerId),
                    LastHeartbeat = p.LastHeartbeat,
                    ClientVersion = p.ClientVersion,
                }).ToList());
        });

        api.MapGet("/backup/peers/my-shared", (HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
            {
                var partners = s.Shares.Where(x => x.Status == "accepted" && (x.Owner == c.Caller() || x.Recipient == c.Caller()))
                    .Select(x => x.Owner == c.Caller() ? x.Recipient : x.Owner).Distinct().ToList();
                return Results.Ok(s.BackupPeers.Values.Select(p => (Peer: p, Owner: partners.FirstOrDefault(u => u.Id == p.UserId)))
                    .Where(x => x.Owner != null)
                    .Select(x => new SharedPeerResponse { PeerId = x.Peer.PeerId, Endpoint = x.Peer.Registration.Endpoint, Status = s.Status(x.Peer.PeerId), OwnerEmail = x.Owner!.Email })
                    .ToList());
            }
        });

        api.MapGet("/backup/peers/my-backup", (HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return Results.Ok(s.FileMaps.Where(m => m.UserId == c.Caller().Id).SelectMany(m => m.Map.Entries).Where(e => !e.IsStale)
                    .GroupBy(e => e.PeerId)
                    .Select(g => new BackupStoragePeerResponse
                    {
                        PeerId = g.Key,
                        Endpoint = s.BackupPeers.GetValueOrDefault(g.Key)?.Registration.Endpoint ?? "",
                        Status = s.Status(g.Key),
                        ShardCount = g.Count(),
                        TotalStoredBytes = g.Sum(e => (long)e.ShardSize),
                    }).ToList());
        });

        // Online peers of other users with room for a shard; peers already holding the caller's shards come first.
        api.MapPost("/backup/peers/marketplace", (MarketplacePeerRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
            {
                var blacklisted = Blacklisted(s);
                return Results.Ok(s.BackupPeers.Values
                    .Where(p => p.UserId != c.Caller().Id && p.PeerId != r.ExcludePeerId && s.IsOnline(p.PeerId) && !blacklisted.Contains(p.PeerId)
                        && p.Registration.CapacityBytes - p.UsedBytes >= r.ShardSizeBytes)
                    .OrderByDescending(p => r.CurrentPeers.Contains(p.PeerId))
                    .Take(r.NeededCount)
                    .Select(p => new MarketplacePeerResponse
                    {
                        PeerId = p.PeerId,
                        CandidatesJson = p.Registration.CandidatesJson ?? p.Registration.Endpoint,
                        IsExisting = r.CurrentPeers.Contains(p.PeerId),
                    }).ToList());
            }
        });

        api.MapPost("/backup/peers/confirm-storage", (ConfirmStorageRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
            {
                if (!s.BackupPeers.TryGetValue(r.PeerId, out var peer) || peer.UserId != c.Caller().Id) return Error(404, "Register the peer first");
                peer.UsedBytes += r.ShardSizeBytes;
                return Results.Ok();
            }
        });

        // The owners of the evicted shards are told, on each of their connected peers.
        api.MapPost("/backup/peers/evict-shards", async (EvictShardsRequest r, HttpContext c, ServerState s, IHubContext<PeerHub> hub) =>
        {
            var notices = new List<(List<string> Connections, string FileHash, int[] Indices)>();
            lock (s.Lock)
            {
                if (!s.BackupPeers.TryGetValue(r.PeerId, out var holder) || holder.UserId != c.Caller().Id) return Error(404, "Register the peer first");
                holder.UsedBytes = Math.Max(0, holder.UsedBytes - r.Entries.Sum(e => (long)e.ShardSize));
                foreach (var group in r.Entries.GroupBy(e => e.FileHash))
                    foreach (var map in s.FileMaps.Where(m => m.Map.FileHash == group.Key))
                    {
                        var evicted = map.Map.Entries.Where(e => e.PeerId == r.PeerId && group.Any(g => g.ShardIndex == e.ShardIndex)).ToList();
                        if (evicted.Count == 0) continue;
                        map.Map.Entries.RemoveAll(evicted.Contains);
                        map.Map.UpdatedAt = DateTime.UtcNow;
                        notices.Add((s.HubPeers.Values.Where(p => p.UserId == map.UserId).Select(p => p.ConnectionId).ToList(),
                            group.Key, evicted.Select(e => e.ShardIndex).ToArray()));
                    }
            }
            foreach (var (connections, fileHash, indices) in notices)
                await hub.Clients.Clients(connections).SendAsync("ShardsEvicted", fileHash, indices);
            return Results.Ok();
        });

        api.MapPost("/backup/rebalance-status", (RebalanceStatusRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock) c.Caller().NeedsRebalance = r.NeedsRebalance;
            return Results.Ok();
        });

        api.MapPost("/backup/peers/report", (ReportPeerRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
            {
                s.Reports.Add((r.PeerId, c.Caller().Id, r.Reason));
                return Results.Ok(Reputation(s, r.PeerId));
            }
        });

        api.MapGet("/backup/peers/reputation/{peerId}", (string peerId, ServerState s) =>
        {
            lock (s.Lock) return Results.Ok(Reputation(s, peerId));
        });

        api.MapGet("/backup/peers/blacklist", (ServerState s) =>
        {
            lock (s.Lock) return Results.Ok(Blacklisted(s).Select(p => Reputation(s, p)).ToList());
        });

        api.MapGet("/backup/retention", (HttpContext c, ServerState s) =>
        {
            lock (s.Lock) return Results.Ok(new RetentionResponse { RetentionDays = c.Caller().RetentionDays });
        });

        // Thirty days is the least, as the client keeps it.
        api.MapPut("/backup/retention", (RetentionRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
            {
                c.Caller().RetentionDays = Math.Max(30, r.RetentionDays);
                return Results.Ok(new RetentionResponse { RetentionDays = c.Caller().RetentionDays });
            }
        });
    }

    private static HashSet<string> Blacklisted(ServerState s) =>
        s.Reports.GroupBy(r => r.PeerId).Where(g => g.Select(r => r.ReporterId).Distinct().Count() >= BlacklistReporters).Select(g => g.Key).ToHashSet();

    private static PeerReputationResponse Reputation(ServerState s, string peerId)
    {
        var reports = s.Reports.Where(r => r.PeerId == peerId).ToList();
        return new PeerReputationResponse
        {
            PeerId = peerId,
            ReportCount = reports.Count,
            IsBlacklisted = reports.Select(r => r.ReporterId).Distinct().Count() >= BlacklistReporters,
            Reasons = reports.Select(r => r.Reason).ToList(),
        };
    }
}
