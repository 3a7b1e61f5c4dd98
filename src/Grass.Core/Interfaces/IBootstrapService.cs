/*
 * Declares the rendezvous contract: connecting by user id or share id, requests sent to a target
 * peer, and events that report peers found, lost, asking to sync or ready to connect, so callers
 * react to pushes from the server instead of polling it.
 */
using Grass.Core.Models;

namespace Grass.Core.Interfaces;

/// <summary>
/// The rendezvous through which peers of a user find each other and ask one another to sync.
/// </summary>
public interface IBootstrapService
{
    event Action<string, string>? PeerDiscovered;
    event Action<string>? PeerDisconnected;
    event Action<string>? SyncRequested;
    event Action<string, string>? ReadyForConnect;
    event Action? MarketplacePeerAvailable;
    event Action<string, int[]>? ShardsEvicted;
    /// <summary>
    /// The owner can set Log to send this service's messages to its own log.
    /// </summary>
    Action<string>? Log { get; set; }
    bool IsConnected { get; }

    Task ConnectAsync(string userId, CancellationToken ct = default);
    Task<bool> EnsureConnectedAsync();
    Task ReannounceAsync();
    Task JoinShareGroupAsync(string shareId, CancellationToken ct = default);
    Task RequestSyncAsync(string targetPeerId, CancellationToken ct = default);
    Task NotifyReadyForConnectAsync(string targetPeerId, string externalEndpoint, CancellationToken ct = default);
    Task UpdateCandidatesAsync(IReadOnlyList<ConnectivityCandidate> candidates, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
}
