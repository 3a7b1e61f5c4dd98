using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Grass.Core.Net;

/// <summary>
/// STUN (RFC 5389) binding requests over UDP: the address and port at which a server sees this
/// node, which behind a NAT is the router's public side.
/// </summary>
public static class StunClient
{
    private const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccess = 0x0101;
    private const ushort MappedAddress = 0x0001;
    private const ushort ChangeRequest = 0x0003;
    private const ushort ChangedAddress = 0x0005;
    private const ushort XorMappedAddress = 0x0020;
    private const ushort OtherAddress = 0x802C;
    private const int Attempts = 3;
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromMilliseconds(800);

    /// <summary>What a binding response said.</summary>
    internal sealed record BindingResult(IPEndPoint Mapped, bool SupportsChangeRequest);

    /// <summary>The address at which the STUN server "host:port" (port 3478 when left out) sees this node; null when no answer comes.</summary>
    public static async Task<IPEndPoint?> GetMappedAddressAsync(string stunServer)
    {
        using var socket = new UdpClient(AddressFamily.InterNetwork);
        var server = await ResolveAsync(stunServer);
        return server == null ? null : (await BindingAsync(socket, server, changeIp: false, changePort: false))?.Mapped;
    }

    internal static async Task<IPEndPoint?> ResolveAsync(string stunServer)
    {
        var colon = stunServer.LastIndexOf(':');
        var host = colon > 0 ? stunServer[..colon] : stunServer;
        var port = colon > 0 && int.TryParse(stunServer[(colon + 1)..], out var p) ? p : 3478;
        if (IPAddress.TryParse(host, out var address)) return new IPEndPoint(address, port);
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork);
            return addresses.Length > 0 ? new IPEndPoint(addresses[0], port) : null;
        }
        catch (SocketException) { return null; }
    }

    /// <summary>
    /// One binding request from the given socket, sent again while no answer comes. With a change
    /// request the server answers from its other address or port, so only a NAT that lets such
    /// traffic in passes the answer on. Null when nothing comes back or the server refused.
    /// </summary>
    internal static async Task<BindingResult?> BindingAsync(UdpClient socket, IPEndPoint server, bool changeIp, bool changePort)
    {
        var transactionId = RandomNumberGenerator.GetBytes(12);
        var request = new byte[changeIp || changePort ? 28 : 20];
        BinaryPrimitives.WriteUInt16BigEndian(request, BindingRequest);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), (ushort)(request.Length - 20));
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
        transactionId.CopyTo(request, 8);
        if (request.Length > 20)
        {
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(20), ChangeRequest);
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(22), 4);
            BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(24), (uint)((changeIp ? 4 : 0) | (changePort ? 2 : 0)));
        }

        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            await socket.SendAsync(request, server);
            using var timeout = new CancellationTokenSource(AttemptTimeout);
            try
            {
                while (true)
                {
                    var reply = await socket.ReceiveAsync(timeout.Token);
                    if (reply.Buffer.Length >= 20 && reply.Buffer.AsSpan(8, 12).SequenceEqual(transactionId))
                        return Parse(reply.Buffer);
                }
            }
            catch (OperationCanceledException) { }
            catch (SocketException) { } // an ICMP port-unreachable surfaces here
        }
        return null;
    }

    private static BindingResult? Parse(byte[] message)
    {
        if (BinaryPrimitives.ReadUInt16BigEndian(message) != BindingSuccess) return null;
        IPEndPoint? mapped = null, xorMapped = null;
        var supportsChange = false;
        var length = Math.Min(BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(2)) + 20, message.Length);
        for (var offset = 20; offset + 4 <= length;)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset));
            var size = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset + 2));
            var value = message.AsSpan(offset + 4, Math.Min(size, length - offset - 4));
            if (type == XorMappedAddress) xorMapped = ReadAddress(value, xor: true, message);
            else if (type == MappedAddress) mapped = ReadAddress(value, xor: false, message);
            else if (type is OtherAddress or ChangedAddress) supportsChange = true;
            offset += 4 + (size + 3) / 4 * 4;
        }
        var result = xorMapped ?? mapped;
        return result == null ? null : new BindingResult(result, supportsChange);
    }

    /// <summary>Family 1 (IPv4) only; XOR-MAPPED-ADDRESS masks with the magic cookie.</summary>
    private static IPEndPoint? ReadAddress(ReadOnlySpan<byte> value, bool xor, byte[] message)
    {
        if (value.Length < 8 || value[1] != 1) return null;
        var port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]);
        var address = value.Slice(4, 4).ToArray();
        if (xor)
        {
            port ^= (ushort)(MagicCookie >> 16);
            for (var i = 0; i < 4; i++) address[i] ^= message[4 + i];
        }
        return new IPEndPoint(new IPAddress(address), port);
    }
}
