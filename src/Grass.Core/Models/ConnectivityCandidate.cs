namespace Grass.Core.Models;

/// <summary>
/// One address at which a peer may be reached, announced through the hub, the marketplace and
/// pings.
/// </summary>
public class ConnectivityCandidate
{
    public CandidateType Type { get; set; }
    public string Address { get; set; } = "";
    public int Port { get; set; }

    /// <summary>Lower is preferred: 0 for the server-reflexive address, 2 for the LAN address.</summary>
    public int Priority { get; set; }

    /// <summary>Name of the NatType detected behind a server-reflexive address.</summary>
    public string? NatType { get; set; }

    /// <summary>"address:port", the form every transport call takes.</summary>
    public override string ToString() => $"{Address}:{Port}";
}

public enum CandidateType
{
    /// <summary>A LAN address of the peer's own interface.</summary>
    Host,

    /// <summary>The public address a STUN server saw.</summary>
    ServerReflex,
}
