/*
 * Provides test scaffolding for a full peer. TaggedProtector prefixes a fixed tag to protected
 * data. PeerNode builds an identity, TLS credentials, a shard store, a transport and a gRPC host
 * in its own temporary directory. StartAsync must run before any property is used, since it sets
 * them, and DisposeAsync disposes the engine, then stops the host, then deletes the directory.
 * Host callbacks either forward to an optional sync engine or are written as text lines to Calls
 * for tests to inspect.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Grass.Core.Backup;
using Grass.Core.Crypto;
using Grass.Core.Models;
using Grass.SyncEngine;
using Grass.Transport.Hosting;
using Grass.Transport.Security;
using Grass.Transport.Services;

namespace Grass.Tests;

/// <summary>Tests' own key protection: a tag in front, refused when it is missing.</summary>
public sealed class TaggedProtector : IDataProtector
{
    private static readonly byte[] Tag = "TEST"u8.ToArray();

    /// <summary>
    /// Unprotect reverses this by stripping the four tag bytes and refuses data that lacks them.
    /// </summary>
    public byte[] Protect(byte[] data) => [.. Tag, .. data];

    public byte[] Unprotect(byte[] data) =>
        data.AsSpan().StartsWith(Tag) ? data[Tag.Length..] : throw new CryptographicException("Not protected here");
}

/// <summary>
/// A whole peer: identity from KeyManager, database, shard store and a gRPC host on a free port.
/// With an engine, the host's callbacks reach it as App wires them; without, they are recorded.
/// </summary>
public sealed class PeerNode : IAsyncDisposable
{
    public TempDatabase Temp { get; } = new();
    public PeerIdentity Identity { get; private set; } = null!;
    public PeerTlsCredentials Credentials { get; private set; } = null!;
    public ShardStore Store { get; private set; } = null!;
    public GrpcServerHost Host { get; private set; } = null!;
    public GrpcPeerTransport Transport { get; private set; } = null!;
    public GrassSyncEngine? Engine { get; private set; }
    public string SyncRoot => Path.Combine(Temp.Dir, "sync");
    public List<ManifestEntry> Manifest { get; } = [];
    public ConcurrentQueue<string> Calls { get; } = new();
    /// <summary>
    /// Uses the port the host actually bound, which is known only after it starts.
    /// </summary>
    public string Endpoint => $"127.0.0.1:{Host.BoundPort}";
    /// <summary>
    /// Joins the peer id and the address with @, the form tests pass when pinging this node.
    /// </summary>
    public string PinnedEndpoint => $"{Identity.PeerId}@{Endpoint}";

    /// <param name="offeredBytes">The saved capacity; null for none saved.</param>
    public static async Task<PeerNode> StartAsync(long? offeredBytes = 1 << 30, bool withEngine = false)
    {
        var node = new PeerNode();
        node.Identity = await new KeyManager(Path.Combine(node.Temp.Dir, "keys"), new TaggedProtector()).GenerateKeysAsync();
        node.Credentials = new PeerTlsCredentials(node.Identity);
        node.Store = new ShardStore(Path.Combine(node.Temp.Dir, "shards"));
        node.Transport = new GrpcPeerTransport(node.Credentials);
        Directory.CreateDirectory(node.SyncRoot);
        if (withEngine)
            node.Engine = new GrassSyncEngine(node.Temp.Db, node.Transport, node.SyncRoot,
                Path.Combine(node.Temp.Dir, "history"), Path.Combine(node.Temp.Dir, "trash"), node.Identity.PeerId);
        // The manifest callback reads from the engine when there is one, blocking on its async
        // call, and otherwise from the in-memory Manifest list; a file path is resolved only when
        // the file exists under the sync root.
        node.Host = new GrpcServerHost(new TransportConfig(), node.Credentials,
            () => node.Engine == null ? node.Manifest : node.Engine.ManifestManager.GetAllAsync().GetAwaiter().GetResult(),
            path => File.Exists(Path.Combine(node.SyncRoot, path)) ? Path.Combine(node.SyncRoot, path) : null,
            () => [],
            node.Temp.Db, node.Identity.PeerId,
            (fp, sha, pid, vv, del) =>
            {
                // Remote change handling is started without awaiting it, and without an engine the
                // call is recorded as one space-separated line.
                if (node.Engine != null) _ = node.Engine.HandleRemoteChangeAsync(fp, sha, pid, vv, del);
                else node.Calls.Enqueue($"change {fp} {sha} {pid} {vv} {del}");
            },
            node.Store,
            storageRoot: node.SyncRoot,
            handlePushedFile: async (fp, sha, pid, vv, meta) =>
            {
                // Without an engine, the pushed content is read from the .grass-partial file
                // beside the target and recorded along with the year of the metadata's last write
                // time.
                if (node.Engine != null) await node.Engine.HandlePushedFileAsync(fp, sha, pid, vv, meta);
                else node.Calls.Enqueue($"push {fp} {pid} {vv} {meta?.LastWriteTimeUtc.Year} {await File.ReadAllTextAsync(Path.Combine(node.SyncRoot, fp + ".grass-partial"))}");
            },
            handlePing: (pid, candidates) => node.Calls.Enqueue($"ping {pid} {candidates}"),
            confirmStorage: (hash, index, size) =>
            {
                node.Calls.Enqueue($"confirm {hash} {index} {size}");
                return Task.CompletedTask;
            });
        // Set after construction and before the host starts.
        if (offeredBytes != null) node.Host.SyncService.OfferedCapacityBytes = offeredBytes.Value;
        await node.Host.StartAsync();
        return node;
    }

    public async ValueTask DisposeAsync()
    {
        // Disposes the engine first, then stops the host before the temp directory and its
        // database are removed.
        Engine?.Dispose();
        await Host.StopAsync();
        Temp.Dispose();
    }
}
