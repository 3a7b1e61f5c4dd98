/*
 * Exercises NAT traversal against real local endpoints. These are a coturn STUN server started on
 * a free loopback port, silent UDP sockets that never answer, an in-process UPnP gateway stub, and
 * two full peer nodes for TCP hole punching. The tests need the turnserver program on the path.
 * They check mapped addresses, NAT type detection, the UPnP mapping lifecycle and both outcomes of
 * a punch.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Grass.Core.Net;
using UpnpGateway;

namespace Grass.Tests;

/// <summary>Debian's coturn as a real STUN server on a free loopback port, stopped with the test.</summary>
public sealed class CoturnServer : IDisposable
{
    private readonly Process _process;
    private readonly string _dir = Directory.CreateTempSubdirectory("grass-stun-").FullName;

    public string Address { get; }

    public CoturnServer()
    {
        // Binds port 0 so the OS picks a free UDP port, then releases it for coturn to take.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        probe.Close();
        Address = $"127.0.0.1:{port}";
        // Runs STUN-only with no TLS, DTLS or CLI, keeping its database, pid and log files in the
        // temp directory that Dispose deletes.
        _process = Process.Start(new ProcessStartInfo("turnserver",
            $"-n --stun-only --no-cli --no-tls --no-dtls --listening-ip=127.0.0.1 --listening-port={port} " +
            $"--db={_dir}/turn.db --pidfile={_dir}/turn.pid --log-file={_dir}/turn.log --no-stdout-log")
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
    }

    public void Dispose()
    {
        // Kills the process and waits for it to exit so its files are released before the
        // directory is deleted.
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(_dir, true);
    }
}

public class NatTraversalTests
{
    private static async Task<IPEndPoint?> WaitForMappingAsync(string server)
    {
        // Up to 20 attempts, since coturn may not be listening yet when the first request goes
        // out.
        for (var i = 0; i < 20; i++)
            if (await StunClient.GetMappedAddressAsync(server) is { } mapped) return mapped;
        return null;
    }

    [Fact]
    public async Task StunReportsTheMappedAddressAndDetectionSeesNoNatOnLoopback()
    {
        using var first = new CoturnServer();
        using var second = new CoturnServer();

        var mapped = await WaitForMappingAsync(first.Address);
        Assert.Equal(IPAddress.Loopback, mapped!.Address);
        Assert.NotNull(await WaitForMappingAsync(second.Address));
        // Two servers on loopback both see the same unchanged address, which detection reports as
        // full cone.
        Assert.Equal(NatType.FullCone, await NatDetector.DetectAsync([first.Address, second.Address]));
    }

    [Fact]
    public async Task NoAnswerGivesNullAndUnknown()
    {
        // A bound socket that never reads or replies, so requests to it get no answer.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var address = silent.Client.LocalEndPoint!.ToString()!;

        Assert.Null(await StunClient.GetMappedAddressAsync(address));
        // The same silent address twice yields Unknown rather than an exception.
        Assert.Equal(NatType.Unknown, await NatDetector.DetectAsync([address, address]));
    }

    [Fact]
    public async Task UpnpMapperDiscoversTheGatewayAndCreatesRenewsAndDeletesAMapping()
    {
        using var gateway = new UpnpGatewayStub(IPAddress.Loopback);
        using var mapper = new UpnpPortMapper { DiscoveryEndpoint = gateway.SsdpEndpoint };

        Assert.True(await mapper.DiscoverAsync(TimeSpan.FromSeconds(5)));
        // The stub records mappings keyed by port and protocol, storing the description and lease
        // as sent.
        Assert.True(await mapper.CreateMappingAsync(5123, "Grass P2P", 7200));
        Assert.Equal(new UpnpGatewayStub.Mapping("127.0.0.1", 5123, "Grass P2P", 7200), gateway.Mappings[(5123, "TCP")]);

        // Renewing replaces the lease on the single mapping rather than adding a second one.
        Assert.True(await mapper.RenewAsync(5123, "Grass P2P", 3600));
        Assert.Equal(3600, Assert.Single(gateway.Mappings).Value.LeaseSeconds);
        Assert.True(await mapper.DeleteMappingAsync(5123));
        Assert.Empty(gateway.Mappings);
        // Deleting a mapping that no longer exists reports false.
        Assert.False(await mapper.DeleteMappingAsync(5123));
    }

    [Fact]
    public async Task UpnpDiscoveryFailsWhenNoGatewayAnswers()
    {
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var mapper = new UpnpPortMapper { DiscoveryEndpoint = (IPEndPoint)silent.Client.LocalEndPoint! };

        Assert.False(await mapper.DiscoverAsync(TimeSpan.FromMilliseconds(300)));
        // Without a discovered gateway, creating a mapping returns false instead of throwing.
        Assert.False(await mapper.CreateMappingAsync(5123, "Grass P2P", 7200));
    }

    [Fact]
    public async Task HolePunchFromTheHostsPortReachesAPeerAndReportsAClosedPort()
    {
        await using var a = await PeerNode.StartAsync();
        await using var b = await PeerNode.StartAsync();
        var log = new List<string>();

        // As PunchAndSignalAsync does, from the port A's host listens on; B's ping then reaches A.
        var (synSent, socket) = await TcpHolePuncher.PunchAsync(a.Host.BoundPort, "127.0.0.1", b.Host.BoundPort, 2000, log.Add);
        Assert.True(synSent);
        Assert.True(socket!.Connected);
        Assert.True(await b.Transport.PingAsync(a.PinnedEndpoint, b.Identity.PeerId, default));
        socket.Dispose();

        // Starts and stops a listener to get a loopback port that nothing is listening on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Local port 0 lets the OS choose. The SYN still counts as sent, but no socket comes back
        // and the last log line says the port is closed.
        var (closedSyn, closedSocket) = await TcpHolePuncher.PunchAsync(0, "127.0.0.1", port, 2000, log.Add);
        Assert.True(closedSyn);
        Assert.Null(closedSocket);
        Assert.Contains("port closed", log[^1]);
    }
}
