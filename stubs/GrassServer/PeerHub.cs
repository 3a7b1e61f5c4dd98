using Microsoft.AspNetCore.SignalR;

namespace GrassServer;

/// <summary>
/// Rendezvous for peers: a user's own devices, and devices of users in one share group, learn each
/// other's candidates, ask each other to sync and signal hole punches.
/// </summary>
public class PeerHub(ServerState state) : Hub
{
    /// <summary>A connection without a valid token is dropped.</summary>
    public override Task OnConnectedAsync()
    {
        lock (state.Lock)
        {
            var user = state.UserForToken(GrassServerApp.BearerToken(Context.GetHttpContext()!));
            if (user != null)
                state.HubPeers[Context.ConnectionId] = new HubPeer { ConnectionId = Context.ConnectionId, UserId = user.Id };
            else
                Context.Abort();
        }
        return Task.CompletedTask;
    }

    public Task Announce(string peerId, string candidatesJson) => IntroduceAsync(peerId, candidatesJson);

    public Task UpdateEndpoint(string peerId, string candidatesJson) => IntroduceAsync(peerId, candidatesJson);

    /// <summary>Only the share's owner and recipient may join its group.</summary>
    public async Task JoinShareGroup(string shareId)
    {
        HubPeer me;
        lock (state.Lock)
        {
            me = state.HubPeers[Context.ConnectionId];
            if (!state.Shares.Any(s => s.Id == shareId && s.Status == "accepted" && (s.Owner.Id == me.UserId || s.Recipient.Id == me.UserId)))
                throw new HubException("Not a member of that share");
            me.Groups.Add(shareId);
        }
        if (me.PeerId != null) await IntroduceAsync(me.PeerId, me.CandidatesJson!);
    }

    public Task LeaveShareGroup(string shareId)
    {
        lock (state.Lock) state.HubPeers[Context.ConnectionId].Groups.Remove(shareId);
        return Task.CompletedTask;
    }

    public Task RequestSync(string targetPeerId) => ForwardAsync(targetPeerId, "SyncRequested");

    public Task NotifyReadyForConnect(string targetPeerId, string externalEndpoint) => ForwardAsync(targetPeerId, "ReadyForConnect", externalEndpoint);

    /// <summary>
    /// Told are the peers that knew of this one, and the devices of each user whose shards it
    /// holds, so that they repair them.
    /// </summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        HubPeer? me;
        lock (state.Lock)
            if (state.HubPeers.Remove(Context.ConnectionId, out me) && me.PeerId != null)
            {
                var owners = state.FileMaps.Where(m => m.Map.Entries.Any(e => e.PeerId == me.PeerId)).Select(m => m.UserId).ToHashSet();
                me.SeenBy.UnionWith(state.HubPeers.Values.Where(p => owners.Contains(p.UserId)).Select(p => p.ConnectionId));
                me.SeenBy.IntersectWith(state.HubPeers.Keys);
            }
        if (me?.PeerId != null && me.SeenBy.Count > 0)
            await Clients.Clients(me.SeenBy.ToList()).SendAsync("PeerDisconnected", me.PeerId);
    }

    /// <summary>Sends PeerDiscovered both ways between this peer and every related one.</summary>
    private async Task IntroduceAsync(string peerId, string candidatesJson)
    {
        List<HubPeer> related;
        lock (state.Lock)
        {
            var me = state.HubPeers[Context.ConnectionId];
            me.PeerId = peerId;
            me.CandidatesJson = candidatesJson;
            related = state.HubPeers.Values
                .Where(p => p != me && p.PeerId != null && p.PeerId != peerId && Related(p, me))
                .ToList();
            foreach (var other in related)
            {
                other.SeenBy.Add(me.ConnectionId);
                me.SeenBy.Add(other.ConnectionId);
            }
        }
        foreach (var other in related)
        {
            await Clients.Caller.SendAsync("PeerDiscovered", other.PeerId, other.CandidatesJson);
            await Clients.Client(other.ConnectionId).SendAsync("PeerDiscovered", peerId, candidatesJson);
        }
    }

    /// <summary>The same user's devices, or devices of users in one share group.</summary>
    private static bool Related(HubPeer a, HubPeer b) => a.UserId == b.UserId || a.Groups.Overlaps(b.Groups);

    /// <summary>Passes a message to the connection of a related target peer, naming the sender.</summary>
    private async Task ForwardAsync(string targetPeerId, string method, params object[] extra)
    {
        string? sender, target;
        lock (state.Lock)
        {
            var me = state.HubPeers[Context.ConnectionId];
            sender = me.PeerId;
            target = state.HubPeers.Values.FirstOrDefault(p => p.PeerId == targetPeerId && Related(p, me))?.ConnectionId;
        }
        if (sender != null && target != null)
            await Clients.Client(target).SendCoreAsync(method, [sender, .. extra]);
    }
}
