using System.Net;
using System.Net.Sockets;
using Grass.Core.Backup;
using Grass.Core.Models;
using Grass.Core.Net;
using Grass.Data;
using Grass.Data.Managers;
using Grass.Transport.Security;
using Grass.Transport.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Grass.Transport.Hosting;

/// <summary>
/// The gRPC server other peers call: HTTP/2 over mutual TLS with this node's certificate.
/// </summary>
public class GrpcServerHost
{
    private readonly TransportConfig _config;
    private readonly PeerTlsCredentials _credentials;
    private readonly string _localPeerId;
    private WebApplication? _app;

    /// <summary>The service object, whose offered capacity the storage settings change live.</summary>
    public PeerSyncService SyncService { get; }

    /// <summary>The port actually bound, known after StartAsync.</summary>
    public int BoundPort { get; private set; }

    /// <param name="getKnownPeers">Peers known beyond discovery; the server does not dial out, so it only accepts the list.</param>
    public GrpcServerHost(
        TransportConfig config,
        PeerTlsCredentials credentials,
        Func<IEnumerable<ManifestEntry>> getManifest,
        Func<string, string?> resolveFilePath,
        Func<IEnumerable<PeerEndpoint>> getKnownPeers,
        GrassDatabase database,
        string localPeerId,
        Action<string, string, string, string, bool> handleRemoteChange,
        ShardStore? shardStore,
        string? storageRoot = null,
        Func<string, string, string, string, FileMetadataInfo?, Task>? handlePushedFile = null,
        Action<string, string?>? handlePing = null,
        Func<string, int, long, Task>? confirmStorage = null)
    {
        _config = config;
        _credentials = credentials;
        _localPeerId = localPeerId;
        SyncService = new PeerSyncService(new BlockListManager(database), shardStore, getManifest, resolveFilePath,
            handleRemoteChange, storageRoot, handlePushedFile, handlePing, confirmStorage)
        {
            Log = credentials.Log,
        };
    }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddGrpc(o =>
        {
            // Shards and pushed files are sent whole.
            o.MaxReceiveMessageSize = null;
            o.MaxSendMessageSize = null;
        });
        builder.Services.AddSingleton(SyncService);
        // The hole puncher connects out from this same port.
        builder.WebHost.UseSockets(sockets => sockets.CreateBoundListenSocket = endpoint =>
        {
            var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            TcpHolePuncher.SharePort(socket);
            socket.Bind(endpoint);
            return socket;
        });
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Limits.MaxRequestBodySize = null;
            kestrel.Listen(IPAddress.Any, _config.Port, listen =>
            {
                listen.Protocols = HttpProtocols.Http2;
                listen.UseHttps(new HttpsConnectionAdapterOptions
                {
                    // Chosen per handshake, so the certificate names the port bound below.
                    ServerCertificateSelector = (_, _) => _credentials.Certificate,
                    ClientCertificateMode = ClientCertificateMode.RequireCertificate,
                    // Peer certificates are self-signed; the key itself is the identity.
                    ClientCertificateValidation = (_, _, _) => true,
                });
            });
        });

        _app = builder.Build();
        _app.MapGrpcService<PeerSyncService>();
        await _app.StartAsync();

        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        BoundPort = new Uri(address).Port;
        _credentials.LocalGrpcPort = BoundPort;
        _credentials.Log?.Invoke($"[gRPC] Listening on port {BoundPort} as {_localPeerId[..Math.Min(8, _localPeerId.Length)]}...");
    }

    public async Task StopAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }
}
