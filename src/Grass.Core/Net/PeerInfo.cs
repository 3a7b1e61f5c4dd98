namespace Grass.Core.Net;

/// <summary>
/// What this node knows of a discovered peer: where it is and how its recent pings went, each
/// direction apart, because NAT often lets traffic through one way only.
/// </summary>
public class PeerInfo
{
    public string PeerId { get; set; } = "";
    public DateTime? LastSeen { get; set; }

    /// <summary>"host:port" chosen from the peer's candidates when it was last announced.</summary>
    public string ExternalEndpoint { get; set; } = "";

    /// <summary>Set once a direct connection has worked; only such peers get heartbeat pings.</summary>
    public bool OutboundReachable { get; set; }
    public bool OutboundHealthy { get; set; }
    public bool InboundHealthy { get; set; }
    public DateTime? LastOutboundPingUtc { get; set; }
    public DateTime? LastInboundPingUtc { get; set; }
}
