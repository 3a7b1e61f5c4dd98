/*
 * Sends every outgoing peer RPC through a short-lived gRPC channel whose TLS handshake presents
 * this node's certificate and checks the server with PeerTlsCredentials.ValidateServer. Each
 * public method builds its protobuf request, hands a lambda to CallAsync, and turns the reply back
 * into core models, mostly just the Ack's Ok flag. CallAsync disposes the channel once the
 * lambda's task completes, so any streaming has to finish inside the lambda.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf;
using Grass.Core.Interfaces;
using Grass.Core.Models;
using Grass.Transport.Protos;
using Grass.Transport.Security;
using Grpc.Core;
using Grpc.Net.Client;

namespace Grass.Transport.Services;

/// <summary>
/// Calls other peers over mutual TLS. A target "peerId@host:port" must prove that peer id; a bare
/// "host:port" accepts any Grass peer.
/// </summary>
public class GrpcPeerTransport : IPeerTransport
{
    private readonly PeerTlsCredentials _credentials;

    public GrpcPeerTransport(PeerTlsCredentials credentials)
    {
        _credentials = credentials;
    }

    /// <summary>A failed or refused ping is false, so callers can treat it as unreachable.</summary>
    public async Task<bool> PingAsync(string peerUri, string localPeerId, string? candidatesJson, CancellationToken ct)
    {
        var request = new PingRequest { PeerId = localPeerId };
        // Set only when given, so the server's HasCandidatesJson can tell an absent list from an
        // empty string.
        if (candidatesJson != null) request.CandidatesJson = candidatesJson;
        try
        {
            return await CallAsync(peerUri, async c => (await c.PingAsync(request, cancellationToken: ct)).Ok);
        }
        catch (RpcException ex)
        {
            // Only RpcException becomes false here; other exceptions from CallAsync, such as a
            // malformed address, reach the caller.
            _credentials.Log?.Invoke($"[gRPC] Ping {peerUri} failed: {ex.Status.Detail}");
            return false;
        }
    }

    public Task<bool> PingAsync(string peerUri, string localPeerId, CancellationToken ct) =>
        PingAsync(peerUri, localPeerId, null, ct);

    public Task<bool> StoreShardAsync(string endpoint, string fileHash, int shardIndex, int totalShards, byte[] shardData, CancellationToken ct) =>
        CallAsync(endpoint, async c => (await c.StoreShardAsync(new StoreShardRequest
        {
            FileHash = fileHash,
            ShardIndex = shardIndex,
            TotalShards = totalShards,
            Data = ByteString.CopyFrom(shardData),
        }, cancellationToken: ct)).Ok);

    public Task<byte[]?> RetrieveShardAsync(string endpoint, string fileHash, int shardIndex, CancellationToken ct) =>
        CallAsync(endpoint, async c =>
        {
            var reply = await c.RetrieveShardAsync(new ShardKey { FileHash = fileHash, ShardIndex = shardIndex }, cancellationToken: ct);
            // Found is unset when the peer lacks the shard or has no shard store, and both cases
            // map to null rather than an empty array.
            return reply.Found ? reply.Data.ToByteArray() : null;
        });

    public Task<bool> DeleteShardAsync(string endpoint, string fileHash, int shardIndex, CancellationToken ct) =>
        CallAsync(endpoint, async c => (await c.DeleteShardAsync(new ShardKey { FileHash = fileHash, ShardIndex = shardIndex }, cancellationToken: ct)).Ok);

    /// <summary>
    /// Ticks are read as UTC to mirror the server, which sends LastModifiedUtc.Ticks; the version
    /// vector passes through as JSON text.
    /// </summary>
    public Task<List<ManifestEntry>> GetManifestAsync(string endpoint, CancellationToken ct) =>
        CallAsync(endpoint, async c => (await c.GetManifestAsync(new ManifestRequest(), cancellationToken: ct)).Entries
            .Select(e => new ManifestEntry
            {
                FilePath = e.FilePath,
                Sha256Hash = e.Sha256,
                VersionVector = e.VersionVector,
                LastModifiedUtc = new DateTime(e.LastModifiedTicks, DateTimeKind.Utc),
                FileSize = e.FileSize,
            }).ToList());

    public Task<bool> DownloadFileAsync(string endpoint, string filePath, string destinationPath, IProgress<TransferProgress>? progress, CancellationToken ct) =>
        CallAsync(endpoint, async c =>
        {
            try
            {
                using var call = c.DownloadFile(new DownloadRequest { FilePath = filePath }, cancellationToken: ct);
                // FileMode.Create truncates an existing file, so a retried download starts over
                // instead of appending.
                await using var file = new FileStream(destinationPath, FileMode.Create, FileAccess.Write);
                await foreach (var chunk in call.ResponseStream.ReadAllAsync(ct))
                {
                    chunk.Data.WriteTo(file);
                    // BytesTransferred is the file length after each write, so it counts bytes
                    // written so far.
                    progress?.Report(new TransferProgress { FilePath = filePath, BytesTransferred = file.Length, TotalSize = chunk.TotalSize });
                }
                return true;
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
            {
                // The using declaration has already closed the stream when the catch runs, so the
                // empty or partly written file can be deleted; the server throws NotFound for a
                // path it does not serve.
                File.Delete(destinationPath);
                return false;
            }
        });

    public Task<bool> NotifyChangeAsync(string endpoint, string filePath, string sha256, string versionVector, bool deleted, CancellationToken ct) =>
        CallAsync(endpoint, async c => (await c.NotifyChangeAsync(new ChangeNotice
        {
            FilePath = filePath,
            Sha256 = sha256,
            VersionVector = versionVector,
            Deleted = deleted,
        }, cancellationToken: ct)).Ok);

    /// <summary>
    /// The whole file travels in one message, which is why both sides lift the size limits; times
    /// go as UTC ticks and attributes as their integer value.
    /// </summary>
    public Task<bool> PushFileAsync(string endpoint, string filePath, string sha256, string versionVector, byte[] data, FileMetadataInfo? metadata, CancellationToken ct) =>
        CallAsync(endpoint, async c => (await c.PushFileAsync(new PushFileRequest
        {
            FilePath = filePath,
            Sha256 = sha256,
            VersionVector = versionVector,
            Data = ByteString.CopyFrom(data),
            Metadata = metadata == null ? null : new FileMetadata
            {
                CreationTicks = metadata.CreationTimeUtc.Ticks,
                LastWriteTicks = metadata.LastWriteTimeUtc.Ticks,
                Attributes = (int)metadata.FileAttributes,
            },
        }, cancellationToken: ct)).Ok);

    /// <summary>One channel a call, so each handshake checks the target as it is now.</summary>
    private async Task<T> CallAsync<T>(string endpoint, Func<GrassPeer.GrassPeerClient, Task<T>> call)
    {
        var at = endpoint.IndexOf('@');
        var expectedPeerId = at > 0 ? endpoint[..at] : null;
        var address = new Uri($"https://{endpoint[(at + 1)..]}");
        // Read once so the client certificate list and the selection callback present the same
        // certificate even if LocalGrpcPort changes mid-call.
        var certificate = _credentials.Certificate;
        // The server check uses the port actually dialled, which ValidateServer compares with the
        // port named in the server's certificate.
        var handler = new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                ClientCertificates = new X509CertificateCollection { certificate },
                LocalCertificateSelectionCallback = (_, _, _, _, _) => certificate,
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    _credentials.ValidateServer(cert as X509Certificate2, expectedPeerId, address.Port),
            },
        };
        using var channel = GrpcChannel.ForAddress(address, new GrpcChannelOptions
        {
            HttpHandler = handler,
            MaxReceiveMessageSize = null,
            MaxSendMessageSize = null,
        });
        return await call(new GrassPeer.GrassPeerClient(channel));
    }
}
