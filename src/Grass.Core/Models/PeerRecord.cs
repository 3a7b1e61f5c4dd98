namespace Grass.Core.Models;

/// <summary>A known peer as stored in the peers table.</summary>
public class PeerRecord
{
    public required string PeerId { get; init; }
    public required byte[] PublicKey { get; init; }
    public string? LastEndpoint { get; init; }
    public DateTime? LastSeen { get; init; }
    public required string PeerType { get; init; }

    /// <summary>Name of a NatType value, stored as text.</summary>
    public string? NatType { get; init; }
}
