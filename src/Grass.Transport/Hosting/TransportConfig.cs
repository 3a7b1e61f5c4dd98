namespace Grass.Transport.Hosting;

/// <summary>Where the peer server listens.</summary>
public class TransportConfig
{
    /// <summary>TCP port for the gRPC server; 0 takes any free port, which BoundPort then reports.</summary>
    public int Port { get; set; }
}
