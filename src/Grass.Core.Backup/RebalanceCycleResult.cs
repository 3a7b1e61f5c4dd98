namespace Grass.Core.Backup;

/// <summary>What one rebalance cycle did, for logging and the server's rebalance status.</summary>
public class RebalanceCycleResult
{
    /// <summary>True when another cycle was still running, so this one did nothing.</summary>
    public bool WasSkipped { get; init; }
    public RebalanceStatus Status { get; set; }
    public int UnderReplicatedCount { get; set; }
    public int FilesProcessed { get; set; }
    public int ShardsRepaired { get; set; }
    public int ShardsFailed { get; set; }
    public int InsufficientShardsCount { get; set; }
    public string? ErrorMessage { get; set; }

    public static RebalanceCycleResult Skipped() => new() { WasSkipped = true };
}

public enum RebalanceStatus
{
    /// <summary>Nothing needed repairing or moving.</summary>
    Healthy,
    Success,
    CompletedWithErrors,
    Cancelled,
    Error,
}

/// <summary>The outcome of repairing one under-replicated file.</summary>
public class FileRepairResult
{
    public required string FileHash { get; init; }
    public int ShardsRepaired { get; set; }
    public int ShardsFailed { get; set; }

    /// <summary>Fewer than eight shards could be had, so the file cannot be rebuilt now.</summary>
    public bool InsufficientShards { get; set; }
}
