using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Grass.Core.Models;

namespace Grass.Core.Net;

/// <summary>
/// The peers this node currently knows, with their announced candidates and ping health, and the
/// choice of which of their addresses to dial.
/// </summary>
public class PeerConnectionService
{
    private readonly string _localPeerId;
    private readonly Dictionary<string, PeerInfo> _peers = new();
    private readonly Dictionary<string, List<ConnectivityCandidate>> _candidates = new();
    private readonly object _lock = new();

    /// <summary>
    /// This node's public IP. A peer whose server-reflexive address equals it sits behind the same
    /// router, so its LAN address is the one that works.
    /// </summary>
    public string? LocalExternalIp { get; set; }

    public PeerConnectionService(string localPeerId)
    {
        _localPeerId = localPeerId;
    }

    public int ConnectedPeerCount
    {
        get { lock (_lock) return _peers.Count; }
    }

    /// <summary>Up IPv4 addresses of this machine's interfaces, loopback left out.</summary>
    public static IEnumerable<IPAddress> GetLocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            .ToList();

    /// <summary>
    /// Registers or refreshes a peer from its candidates JSON (or a bare "host:port"); its ping
    /// health is kept. Our own announcement echoed back is ignored.
    /// </summary>
    public void OnPeerDiscovered(string peerId, string candidatesJson)
    {
        if (peerId == _localPeerId) return;
        var candidates = CandidateSerializer.ParseEndpoint(candidatesJson);
        lock (_lock)
        {
            _candidates[peerId] = candidates;
            if (!_peers.TryGetValue(peerId, out var info))
                _peers[peerId] = info = new PeerInfo { PeerId = peerId };
            info.LastSeen = DateTime.UtcNow;
            info.ExternalEndpoint = ChooseEndpoint(candidates) ?? info.ExternalEndpoint;
        }
    }

    public void OnPeerDisconnected(string peerId)
    {
        lock (_lock)
        {
            _peers.Remove(peerId);
            _candidates.Remove(peerId);
        }
    }

    public List<PeerInfo> GetDiscoveredPeers()
    {
        lock (_lock) return _peers.Values.ToList();
    }

    public bool IsPeerOnline(string peerId)
    {
        lock (_lock) return _peers.ContainsKey(peerId);
    }

    public IEnumerable<ConnectivityCandidate>? GetCandidates(string peerId)
    {
        lock (_lock) return _candidates.TryGetValue(peerId, out var list) ? list.ToList() : null;
    }

    /// <summary>"host:port" to dial, or null when the peer or its candidates are unknown.</summary>
    public Task<string?> GetBestEndpointAsync(string peerId)
    {
        lock (_lock)
            return Task.FromResult(_candidates.TryGetValue(peerId, out var list) ? ChooseEndpoint(list) : null);
    }

    public void RecordOutboundPing(string peerId, bool success)
    {
        lock (_lock)
        {
            if (!_peers.TryGetValue(peerId, out var info)) return;
            info.OutboundHealthy = success;
            info.LastOutboundPingUtc = DateTime.UtcNow;
        }
    }

    /// <summary>Only a registered peer is recorded: one known by its ping alone has no address to dial.</summary>
    public void RecordInboundPing(string peerId)
    {
        lock (_lock)
        {
            if (!_peers.TryGetValue(peerId, out var info)) return;
            info.InboundHealthy = true;
            info.LastInboundPingUtc = DateTime.UtcNow;
            info.LastSeen = DateTime.UtcNow;
        }
    }

    public void MarkOutboundReachable(string peerId)
    {
        lock (_lock)
            if (_peers.TryGetValue(peerId, out var info)) info.OutboundReachable = true;
    }

    /// <summary>
    /// The LAN (host) candidate when the peer shares our public IP, since hairpin NAT often fails;
    /// otherwise the candidate of best (lowest) priority.
    /// </summary>
    private string? ChooseEndpoint(List<ConnectivityCandidate> candidates)
    {
        var reflexive = candidates.FirstOrDefault(c => c.Type == CandidateType.ServerReflex);
        var host = candidates.Where(c => c.Type == CandidateType.Host).MinBy(c => c.Priority);
        if (reflexive != null && host != null && LocalExternalIp != null && reflexive.Address == LocalExternalIp)
            return host.ToString();
        return candidates.MinBy(c => c.Priority)?.ToString();
    }
}
