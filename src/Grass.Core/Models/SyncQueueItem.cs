namespace Grass.Core.Models;

/// <summary>A change waiting to reach a peer that could not be reached when it happened.</summary>
public class SyncQueueItem
{
    public long Id { get; init; }
    public required string FilePath { get; init; }
    public required string Operation { get; init; }
    public required string PeerId { get; init; }
    public int RetryCount { get; init; }
    public required string Status { get; init; }
    public DateTime CreatedAt { get; init; }
}
