/*
 * Connects a peer to a SignalR hub for bootstrap signalling: it turns hub messages into .NET
 * events and sends announce, sync, ready-to-connect and share-group calls. ConnectAsync must run
 * first, because it builds the connection, registers the handlers, starts the connection and
 * announces. Every send first checks that the connection exists and is connected, and is silently
 * skipped otherwise. Two pieces of state survive reconnects: the serialized candidate list and the
 * set of share groups. Each successful announce sends the current candidates and then joins every
 * recorded group again.
 */
using Grass.Core.Interfaces;
using Grass.Core.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace Grass.Bootstrap;

public class SignalRBootstrapService : IBootstrapService, IAsyncDisposable
{
    private readonly string _hubUrl;
    private readonly string _peerId;
    /// <summary>
    /// Not readonly because UpdateCandidatesAsync replaces it, and later announces read whatever
    /// value is current.
    /// </summary>
    private string _serializedCandidates;
    private readonly Func<Task<string>> _tokenProvider;
    /// <summary>
    /// Null until ConnectAsync runs, and null again after DisconnectAsync or DisposeAsync, which
    /// turns every send into a no-op.
    /// </summary>
    private HubConnection? _connection;

    /// <summary>The share groups joined, which a new connection after a reconnect joins again.</summary>
    private readonly HashSet<string> _shareGroups = [];

    public event Action<string, string>? PeerDiscovered;
    public event Action<string>? PeerDisconnected;
    public event Action<string>? SyncRequested;
    public event Action<string, string>? ReadyForConnect;
    public event Action? MarketplacePeerAvailable;
    public event Action<string, int[]>? ShardsEvicted;
    public Action<string>? Log { get; set; }

    public SignalRBootstrapService(
        string hubUrl,
        string peerId,
        IReadOnlyList<ConnectivityCandidate> candidates,
        Func<Task<string>> tokenProvider)
    {
        _hubUrl = hubUrl;
        _peerId = peerId;
        _serializedCandidates = CandidateSerializer.Serialize(candidates);
        _tokenProvider = tokenProvider;
    }

    public async Task ConnectAsync(string userId, CancellationToken ct = default)
    {
        // The token provider is handed to SignalR as the access-token source, and automatic
        // reconnects use the RetryPolicy nested below.
        _connection = new HubConnectionBuilder()
            .WithUrl(_hubUrl, options =>
            {
                options.AccessTokenProvider = _tokenProvider;
            })
            .WithAutomaticReconnect(new RetryPolicy())
            .Build();

        // Register handlers
        _connection.On<string, string>("PeerDiscovered", (peerId, endpoint) =>
        {
            // Each handler only forwards the hub arguments to the matching event, so a message
            // arriving while that event has no subscribers is dropped.
            PeerDiscovered?.Invoke(peerId, endpoint);
        });

        _connection.On<string>("PeerDisconnected", peerId =>
            PeerDisconnected?.Invoke(peerId));

        _connection.On<string>("SyncRequested", peerId =>
            SyncRequested?.Invoke(peerId));

        _connection.On<string, string>("ReadyForConnect", (peerId, endpoint) =>
            ReadyForConnect?.Invoke(peerId, endpoint));

        _connection.On("MarketplacePeerAvailable", () =>
            MarketplacePeerAvailable?.Invoke());

        _connection.On<string, int[]>("ShardsEvicted", (fileHash, indices) =>
            ShardsEvicted?.Invoke(fileHash, indices));

        // Re-announce after automatic reconnection
        _connection.Reconnected += async (_) =>
        {
            // Re-announcing also runs RejoinShareGroupsAsync, so the hub learns this peer's
            // candidates and group memberships again after a reconnect.
            Log?.Invoke("[Bootstrap] SignalR reconnected — re-announcing...");
            await AnnounceAsync();
        };

        _connection.Reconnecting += (_) =>
        {
            Log?.Invoke("[Bootstrap] SignalR reconnecting...");
            return Task.CompletedTask;
        };

        _connection.Closed += (_) =>
        {
            Log?.Invoke("[Bootstrap] SignalR connection closed");
            return Task.CompletedTask;
        };

        // The connection starts before the announce so AnnounceAsync does not spend its attempts
        // waiting. If StartAsync throws, _connection stays set in the Disconnected state, so
        // EnsureConnectedAsync can start it later.
        await _connection.StartAsync(ct);
        await AnnounceAsync();
    }

    /// <summary>
    /// Ensures the SignalR connection is active. Recovers from failed initial connection.
    /// </summary>
    public async Task<bool> EnsureConnectedAsync()
    {
        if (_connection is null) return false;

        if (_connection.State == HubConnectionState.Connected)
            return true;

        // Only a Disconnected connection is restarted here; Connecting and Reconnecting fall
        // through to false and leave SignalR's own retry in charge.
        if (_connection.State == HubConnectionState.Disconnected)
        {
            try
            {
                await _connection.StartAsync();
                Log?.Invoke("[Bootstrap] Connection established via EnsureConnectedAsync");
                await AnnounceAsync();
                return true;
            }
            catch (Exception ex)
            {
                Log?.Invoke($"[Bootstrap] EnsureConnectedAsync failed: {ex.Message}");
                return false;
            }
        }

        return false; // Connecting/Reconnecting — wait for it to resolve
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        if (_connection is not null)
        {
            // The connection is stopped before it is disposed, then cleared so
            // EnsureConnectedAsync returns false until ConnectAsync runs again.
            await _connection.StopAsync(ct);
            await _connection.DisposeAsync();
            _connection = null;
        }
    }

    public async Task JoinShareGroupAsync(string shareId, CancellationToken ct = default)
    {
        // The share ID is recorded even while offline, so the next successful announce joins it.
        // The lock guards the set because reconnect callbacks read it.
        lock (_shareGroups) _shareGroups.Add(shareId);
        if (_connection?.State == HubConnectionState.Connected)
        {
            await _connection.InvokeAsync("JoinShareGroup", shareId, ct);
        }
    }

    public async Task LeaveShareGroupAsync(string shareId, CancellationToken ct = default)
    {
        // Removing the entry stops later rejoins; when offline, no hub call is made at all.
        lock (_shareGroups) _shareGroups.Remove(shareId);
        if (_connection?.State == HubConnectionState.Connected)
        {
            await _connection.InvokeAsync("LeaveShareGroup", shareId, ct);
        }
    }

    public async Task UpdateCandidatesAsync(IReadOnlyList<ConnectivityCandidate> candidates, CancellationToken ct = default)
    {
        // Kept, so that re-announces send these rather than the candidates of startup.
        _serializedCandidates = CandidateSerializer.Serialize(candidates);
        if (_connection?.State == HubConnectionState.Connected)
        {
            await _connection.InvokeAsync("UpdateEndpoint", _peerId, _serializedCandidates, ct);
        }
    }

    /// <summary>
    /// When not connected, the request is dropped without an error.
    /// </summary>
    public async Task RequestSyncAsync(string targetPeerId, CancellationToken ct = default)
    {
        if (_connection?.State == HubConnectionState.Connected)
        {
            await _connection.InvokeAsync("RequestSync", targetPeerId, ct);
        }
    }

    public async Task NotifyReadyForConnectAsync(string targetPeerId, string externalEndpoint, CancellationToken ct = default)
    {
        if (_connection?.State == HubConnectionState.Connected)
        {
            await _connection.InvokeAsync("NotifyReadyForConnect", targetPeerId, externalEndpoint, ct);
        }
    }

    /// <summary>
    /// Returns true if the underlying SignalR connection is active.
    /// </summary>
    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    /// <summary>
    /// Re-sends the Announce message to refresh this peer's candidate endpoints.
    /// </summary>
    public async Task ReannounceAsync()
    {
        await AnnounceAsync();
    }

    private async Task AnnounceAsync()
    {
        // When the connection is not ready, each attempt waits attempt × 2000 ms, which adds up to
        // 2+4+6+8+10 = 30 s over five attempts. When an invoke throws, the method waits only after
        // attempts 1 to 4.
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            // Wait if connection isn't ready yet
            if (_connection?.State != HubConnectionState.Connected)
            {
                Log?.Invoke($"[Bootstrap] Announce attempt {attempt}: not connected, waiting...");
                await Task.Delay(attempt * 2000);
                continue;
            }

            try
            {
                // Sends the latest candidates: those of construction, or the last passed to
                // UpdateCandidatesAsync.
                await _connection.InvokeAsync("Announce", _peerId, _serializedCandidates);
                Log?.Invoke($"[Bootstrap] Announce succeeded (attempt {attempt})");
                // Groups are rejoined only after Announce itself succeeds.
                await RejoinShareGroupsAsync();
                return; // success
            }
            catch (Exception ex)
            {
                Log?.Invoke($"[Bootstrap] Announce attempt {attempt} failed: {ex.Message}");
                if (attempt < 5)
                    await Task.Delay(attempt * 2000);
            }
        }
        // No exception reaches the caller, so ConnectAsync and ReannounceAsync complete normally
        // even when every attempt fails.
        Log?.Invoke("[Bootstrap] Announce FAILED after 5 attempts — will retry on reconnect");
    }

    /// <summary>A connection starts with no groups, so each announce joins the known ones again.</summary>
    private async Task RejoinShareGroupsAsync()
    {
        List<string> groups;
        // The set is copied under the lock because awaiting inside a lock is not allowed, and
        // concurrent Join or Leave calls would otherwise change the set during enumeration.
        lock (_shareGroups) groups = [.. _shareGroups];
        foreach (var shareId in groups)
        {
            // One failed join is logged and the loop moves on to the remaining groups.
            try { await _connection!.InvokeAsync("JoinShareGroup", shareId); }
            catch (Exception ex) { Log?.Invoke($"[Bootstrap] Rejoining share group {shareId} failed: {ex.Message}"); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            // Unlike DisconnectAsync, this disposes the connection without calling StopAsync
            // first.
            await _connection.DisposeAsync();
            _connection = null;
        }
    }

    /// <summary>
    /// Exponential backoff: 0s, 2s, 5s, 10s, 30s, 60s
    /// </summary>
    private class RetryPolicy : IRetryPolicy
    {
        private static readonly TimeSpan[] Delays =
        [
            TimeSpan.FromSeconds(0),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60)
        ];

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // PreviousRetryCount is a long, and it is clamped to the last index, so a null delay
            // is never returned and reconnecting never gives up. For example, a count of 0 gives 0
            // s, 3 gives 10 s, and 9 becomes min(9, 5) = 5, which gives 60 s.
            var index = (int)Math.Min(retryContext.PreviousRetryCount, Delays.Length - 1);
            return Delays[index];
        }
    }
}
