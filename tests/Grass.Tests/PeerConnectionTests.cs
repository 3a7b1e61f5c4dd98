/*
 * Tests PeerConnectionService's in-memory peer table: how announced candidate lists and bare
 * endpoints are stored, how the best endpoint is chosen, how peers leave, and how ping health is
 * tracked. Candidates builds a two-entry list, a public reflexive address and a LAN host address,
 * varying only the public IP.
 */
using Grass.Core.Models;
using Grass.Core.Net;

namespace Grass.Tests;

public class PeerConnectionTests
{
    private static string Candidates(string publicIp) => CandidateSerializer.Serialize(
    [
        new ConnectivityCandidate { Type = CandidateType.ServerReflex, Address = publicIp, Port = 5000, Priority = 0, NatType = "FullCone" },
        new ConnectivityCandidate { Type = CandidateType.Host, Address = "192.168.1.20", Port = 5001, Priority = 2 },
    ]);

    [Fact]
    public async Task BestEndpointIsLanOnTheSameNetworkElseBestPriority()
    {
        // LocalExternalIp matches near's public IP, so near's LAN host candidate wins. far gets
        // its reflexive candidate, the one with priority 0 rather than 2, and old announced a
        // plain endpoint, which is used as is.
        var service = new PeerConnectionService("me") { LocalExternalIp = "203.0.113.5" };
        service.OnPeerDiscovered("near", Candidates("203.0.113.5"));
        service.OnPeerDiscovered("far", Candidates("198.51.100.7"));
        service.OnPeerDiscovered("old", "10.1.2.3:4000");

        Assert.Equal("192.168.1.20:5001", await service.GetBestEndpointAsync("near"));
        Assert.Equal("198.51.100.7:5000", await service.GetBestEndpointAsync("far"));
        Assert.Equal("10.1.2.3:4000", await service.GetBestEndpointAsync("old"));
        Assert.Null(await service.GetBestEndpointAsync("unknown"));
        Assert.Equal("FullCone", service.GetCandidates("far")!.Single(c => c.Type == CandidateType.ServerReflex).NatType);
    }

    [Fact]
    public async Task PeersComeAndGoAndOurOwnAnnouncementIsIgnored()
    {
        var service = new PeerConnectionService("me");
        // An announcement carrying our own id is ignored, so only p is counted.
        service.OnPeerDiscovered("me", Candidates("1.1.1.1"));
        service.OnPeerDiscovered("p", Candidates("1.1.1.1"));
        Assert.Equal(1, service.ConnectedPeerCount);
        Assert.True(service.IsPeerOnline("p"));
        Assert.Equal("1.1.1.1:5000", service.GetDiscoveredPeers().Single().ExternalEndpoint);

        // Disconnecting removes the peer along with its candidates.
        service.OnPeerDisconnected("p");
        Assert.False(service.IsPeerOnline("p"));
        Assert.Null(await service.GetBestEndpointAsync("p"));
        Assert.Null(service.GetCandidates("p"));
    }

    [Fact]
    public void PingHealthIsRecordedEachWayAndSurvivesRediscovery()
    {
        var service = new PeerConnectionService("me");
        service.OnPeerDiscovered("p", Candidates("1.1.1.1"));
        service.RecordInboundPing("p");
        service.MarkOutboundReachable("p");
        service.RecordOutboundPing("p", false);
        // Rediscovery updates the endpoint but keeps the recorded ping state, and pings for the
        // unknown ghost are dropped without adding it.
        service.OnPeerDiscovered("p", Candidates("2.2.2.2"));
        service.RecordOutboundPing("ghost", true);
        service.RecordInboundPing("ghost");

        var info = Assert.Single(service.GetDiscoveredPeers());
        Assert.Equal("2.2.2.2:5000", info.ExternalEndpoint);
        Assert.True(info.InboundHealthy && info.OutboundReachable);
        // Outbound reachability stays true while the failed outbound ping marks outbound as
        // unhealthy.
        Assert.False(info.OutboundHealthy);
        Assert.NotNull(info.LastInboundPingUtc);
        Assert.NotNull(info.LastOutboundPingUtc);
    }
}
