/*
 * Carries one blocked peer's id, block time and optional reason.
 */
namespace Grass.Data.Managers;

public class BlockedPeerInfo
{
    public required string PeerId { get; init; }
    public required DateTime BlockedAt { get; init; }
    public string? Reason { get; init; }
}
