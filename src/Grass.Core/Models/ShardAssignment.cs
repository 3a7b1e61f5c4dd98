namespace Grass.Core.Models;

/// <summary>One backup_shards row: which peer holds which shard of a backed-up file.</summary>
public class ShardAssignment
{
    public int Id { get; init; }
    public required string FileHash { get; init; }
    public int ShardIndex { get; init; }
    public required string PeerId { get; init; }
    public int ShardSize { get; init; }
    public required string Status { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? VerifiedAt { get; init; }
    public string? ShardHash { get; init; }

    /// <summary>Settable because it is read from a column that only some queries select.</summary>
    public DateTime? StaleAt { get; set; }
}
