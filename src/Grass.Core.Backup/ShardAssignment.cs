namespace Grass.Core.Backup;

/// <summary>
/// Assignment of a shard to a specific peer.
/// </summary>
public class ShardAssignmentEntry
{
    public required int ShardIndex { get; init; }
    public required string PeerId { get; init; }
}

/// <summary>
/// Result of distributing a shard to a peer.
/// </summary>
public class ShardDistributionEntry
{
    public required int ShardIndex { get; init; }
    public required string PeerId { get; init; }
    public required bool Success { get; init; }
    public string? ShardHash { get; init; }
}

/// <summary>
/// Full distribution result for an entire backup operation.
/// </summary>
public class BackupDistributionResult
{
    public required string FileHash { get; init; }
    public required ShardMetadata Metadata { get; init; }
    public required List<ShardDistributionEntry> Entries { get; init; }
    public required int SuccessCount { get; init; }
    public required int TotalShards { get; init; }

    /// <summary>
    /// Eight successes is the minimum count the decoder needs, but it still fails if those stored
    /// shards cannot all be reached later.
    /// </summary>
    public bool IsRecoverable => SuccessCount >= ErasureCoding.DataShards;
}
