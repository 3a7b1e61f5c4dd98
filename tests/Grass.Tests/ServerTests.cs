/*
 * Runs the bootstrap server in-process for each test and drives it through SignalR hub clients and
 * HTTP calls as signed-up users. Each hub's events become text lines in a per-client log, and
 * Until polls that log, so assertions wait for asynchronous hub messages rather than expecting
 * them at once. The tests cover discovery, signalling and departure among one user's peers,
 * discovery between share partners, and shard-map changes on eviction, holder departure and
 * re-backup.
 */
using System.Net.Http.Json;
using Grass.Bootstrap;
using Grass.Core.Models;
using Grass.Shared.DTOs;

namespace Grass.Tests;

public class ServerTests : IAsyncLifetime
{
    private TestServer _server = null!;
    /// <summary>
    /// Hubs opened by tests, which DisposeAsync closes before the server.
    /// </summary>
    private readonly List<SignalRBootstrapService> _hubs = [];

    public async Task InitializeAsync() => _server = await TestServer.StartAsync();

    public async Task DisposeAsync()
    {
        foreach (var hub in _hubs) await hub.DisposeAsync();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// The candidate port is the peer id's length, so a discovered line shows which peer announced
    /// itself; for example, peer-one gives 8.
    /// </summary>
    private static List<ConnectivityCandidate> Candidates(int port) =>
        [new ConnectivityCandidate { Type = CandidateType.Host, Address = "10.0.0.5", Port = port, Priority = 2 }];

    /// <summary>A connected bootstrap whose hub messages are written to the returned log.</summary>
    private async Task<(SignalRBootstrapService Hub, List<string> Seen)> ConnectAsync(AuthResponse auth, string peerId)
    {
        var hub = new SignalRBootstrapService($"{_server.Url}/hubs/peers", peerId, Candidates(peerId.Length), () => Task.FromResult(auth.Token!));
        var seen = new List<string>();
        // Hub events can arrive on other threads, so every access to the log takes its lock.
        void Add(string line) { lock (seen) seen.Add(line); }
        hub.PeerDiscovered += (id, json) => Add($"discovered {id} {CandidateSerializer.ParseEndpoint(json).Single().Port}");
        hub.PeerDisconnected += id => Add($"disconnected {id}");
        hub.SyncRequested += id => Add($"sync {id}");
        hub.ReadyForConnect += (id, endpoint) => Add($"ready {id} {endpoint}");
        hub.ShardsEvicted += (hash, indices) => Add($"evicted {hash} {string.Join(",", indices)}");
        hub.MarketplacePeerAvailable += () => Add("marketplace");
        await hub.ConnectAsync(auth.UserId);
        _hubs.Add(hub);
        return (hub, seen);
    }

    private static async Task Until(List<string> seen, string line)
    {
        // Polls up to 100 times at 50 ms, about five seconds, then fails and lists every line
        // seen.
        for (var i = 0; i < 100; i++)
        {
            lock (seen) if (seen.Contains(line)) return;
            await Task.Delay(50);
        }
        lock (seen) Assert.Fail($"Never saw '{line}', only: {string.Join("; ", seen)}");
    }

    [Fact]
    public async Task PeersOfOneUserDiscoverSignalAndSeeEachOtherLeave()
    {
        var auth = await _server.SignUpAsync("bo@x.org");
        var (first, firstSeen) = await ConnectAsync(auth, "peer-one");
        var (second, secondSeen) = await ConnectAsync(auth, "peer-two-x");

        // peer-two-x is 10 characters and peer-one is 8, matching the ports in each line.
        await Until(firstSeen, "discovered peer-two-x 10");
        await Until(secondSeen, "discovered peer-one 8");

        await first.RequestSyncAsync("peer-two-x");
        await first.NotifyReadyForConnectAsync("peer-two-x", "1.2.3.4:5000");
        // The first peer's sync request and ready signal reach the second, and the ready line
        // carries the endpoint as sent.
        await Until(secondSeen, "sync peer-one");
        await Until(secondSeen, "ready peer-one 1.2.3.4:5000");

        await second.DisconnectAsync();
        await Until(firstSeen, "disconnected peer-two-x");
    }

    [Fact]
    public async Task JoinedShareGroupIntroducesThePartnersPeers()
    {
        var owner = await _server.SignUpAsync("owner@x.org");
        var friend = await _server.SignUpAsync("friend@x.org");
        using var ownerHttp = _server.ClientFor(owner);
        using var friendHttp = _server.ClientFor(friend);
        // The owner shares Photos with the friend, who accepts before either peer connects.
        var share = await (await ownerHttp.PostAsJsonAsync("api/shares", new CreateShareRequest { FolderPath = "Photos", SharedWithEmail = "friend@x.org" }))
            .Content.ReadFromJsonAsync<ShareResponse>();
        (await friendHttp.PostAsJsonAsync("api/shares/accept", new ShareActionRequest { ShareId = share!.ShareId })).EnsureSuccessStatusCode();

        var (ownerHub, ownerSeen) = await ConnectAsync(owner, "owner-peer");
        var (friendHub, friendSeen) = await ConnectAsync(friend, "friend-peer");
        await ownerHub.JoinShareGroupAsync(share.ShareId);
        await friendHub.JoinShareGroupAsync(share.ShareId);
        // Both peers join the share's group; friend-peer is 11 characters and owner-peer is 10.
        await Until(ownerSeen, "discovered friend-peer 11");
        await Until(friendSeen, "discovered owner-peer 10");
    }

    [Fact]
    public async Task ShardOwnersHearOfEvictionsAndOfTheHolderLeavingAndReBackupsMarkOldPlacesStale()
    {
        var owner = await _server.SignUpAsync("own@x.org");
        var holder = await _server.SignUpAsync("hold@x.org");
        using var ownerHttp = _server.ClientFor(owner);
        using var holderHttp = _server.ClientFor(holder);
        var (_, ownerSeen) = await ConnectAsync(owner, "owner-device");
        var (holderHub, _) = await ConnectAsync(holder, "holder-device");

        (await holderHttp.PostAsJsonAsync("api/backup/peers/register", new RegisterBackupPeerRequest { PeerId = "holder-device", Endpoint = "h:1", CapacityBytes = 1000, NatType = "FullCone" })).EnsureSuccessStatusCode();
        // Registering the holder as a backup peer reaches the owner's hub as a marketplace
        // message.
        await Until(ownerSeen, "marketplace");
        await ownerHttp.PostAsJsonAsync("api/backup/shard-map", new PushShardMapRequest
        {
            FileHash = "abc", RelativePath = "a.txt", Version = 1,
            Entries = [new ShardMapEntryDto { ShardIndex = 2, PeerId = "holder-device", ShardSize = 10 }, new ShardMapEntryDto { ShardIndex = 3, PeerId = "holder-device", ShardSize = 10 }],
        });

        (await holderHttp.PostAsJsonAsync("api/backup/peers/evict-shards", new EvictShardsRequest { PeerId = "holder-device", Entries = [new EvictedShardEntry("abc", 3, 10)] })).EnsureSuccessStatusCode();

        // Evicting shard 3 notifies the owner and removes that shard from the map, leaving shard
        // 2.
        await Until(ownerSeen, "evicted abc 3");
        var map = await ownerHttp.GetFromJsonAsync<ShardMapResponse>("api/backup/shard-map/abc");
        Assert.Equal([2], map!.Entries.Select(e => e.ShardIndex));

        await holderHub.DisconnectAsync();
        await Until(ownerSeen, "disconnected holder-device");

        // Pushing a new map after the holder left keeps the holder's shard-2 entry, now marked
        // stale, beside the new placement.
        await ownerHttp.PostAsJsonAsync("api/backup/shard-map", new PushShardMapRequest
        {
            FileHash = "abc", RelativePath = "a.txt", Version = 1,
            Entries = [new ShardMapEntryDto { ShardIndex = 2, PeerId = "new-device", ShardSize = 10 }],
        });
        map = await ownerHttp.GetFromJsonAsync<ShardMapResponse>("api/backup/shard-map/abc");
        Assert.Equal([("holder-device", true), ("new-device", false)], map!.Entries.Select(e => (e.PeerId, e.IsStale)));
    }
}
