namespace Grass.Transport.Hosting;

/// <summary>A peer and the address at which it serves.</summary>
public record PeerEndpoint(string PeerId, string Host, int Port);
