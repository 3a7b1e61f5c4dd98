using System.Net;
using System.Net.Sockets;

namespace Grass.Core.Net;

/// <summary>
/// Tells the NAT kind from STUN answers to one socket: a mapping that changes with the server is
/// symmetric; a mapping equal to the local endpoint means no NAT; otherwise which change requests
/// still get through tells the cone kinds apart.
/// </summary>
public static class NatDetector
{
    public static async Task<NatType> DetectAsync(List<string> stunServers)
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var results = new List<(IPEndPoint Server, StunClient.BindingResult Binding)>();
        foreach (var server in stunServers.Take(2))
        {
            var endpoint = await StunClient.ResolveAsync(server);
            var binding = endpoint == null ? null : await StunClient.BindingAsync(socket, endpoint, false, false);
            if (binding != null) results.Add((endpoint!, binding));
        }
        if (results.Count == 0) return NatType.Unknown;
        if (results.Select(r => r.Binding.Mapped).Distinct().Count() > 1) return NatType.Symmetric;

        var (first, firstBinding) = results[0];
        var localPort = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
        var mapped = firstBinding.Mapped;
        if (mapped.Port == localPort && (IPAddress.IsLoopback(mapped.Address) || PeerConnectionService.GetLocalAddresses().Contains(mapped.Address)))
            return NatType.FullCone;

        // Without another address the server cannot test filtering; port-restricted is the safe guess.
        var supporting = results.FirstOrDefault(r => r.Binding.SupportsChangeRequest);
        if (supporting.Server == null) return NatType.PortRestrictedCone;
        if (await StunClient.BindingAsync(socket, supporting.Server, changeIp: true, changePort: true) != null) return NatType.FullCone;
        if (await StunClient.BindingAsync(socket, supporting.Server, changeIp: false, changePort: true) != null) return NatType.RestrictedCone;
        return NatType.PortRestrictedCone;
    }
}
