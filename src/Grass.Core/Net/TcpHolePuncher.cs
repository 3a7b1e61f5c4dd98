using System.Net;
using System.Net.Sockets;

namespace Grass.Core.Net;

/// <summary>
/// Opens a NAT mapping for an incoming peer by connecting out from the gRPC port: the outgoing SYN
/// makes the router let the peer's SYN to that port back in.
/// </summary>
public static class TcpHolePuncher
{
    /// <summary>
    /// synSent is false only when no SYN could go out (the port could not be bound, no route). The
    /// socket is returned when the connect completed; keeping it open keeps the mapping.
    /// </summary>
    public static async Task<(bool synSent, Socket? punchSocket)> PunchAsync(int localPort, string remoteHost, int remotePort, int timeoutMs, Action<string> log)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            // Address reuse lets this socket share the port the gRPC server listens on.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            SharePort(socket);
            socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
            using var timeout = new CancellationTokenSource(timeoutMs);
            await socket.ConnectAsync(remoteHost, remotePort, timeout.Token);
            log($"[Punch] Connected {socket.LocalEndPoint} -> {remoteHost}:{remotePort}");
            return (true, socket);
        }
        catch (OperationCanceledException)
        {
            log($"[Punch] SYN sent to {remoteHost}:{remotePort}, no answer within {timeoutMs} ms");
            socket.Dispose();
            return (true, null);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            log($"[Punch] SYN sent to {remoteHost}:{remotePort}, port closed");
            socket.Dispose();
            return (true, null);
        }
        catch (SocketException ex)
        {
            log($"[Punch] No SYN to {remoteHost}:{remotePort}: {ex.Message}");
            socket.Dispose();
            return (false, null);
        }
    }

    /// <summary>
    /// Linux lets two sockets bind one port only when both set SO_REUSEPORT, so the gRPC listener
    /// sets it too; elsewhere SO_REUSEADDR on the puncher's socket is enough.
    /// </summary>
    public static void SharePort(Socket socket)
    {
        const int SolSocket = 1, SoReusePort = 15;
        if (OperatingSystem.IsLinux())
            socket.SetRawSocketOption(SolSocket, SoReusePort, BitConverter.GetBytes(1));
    }
}
