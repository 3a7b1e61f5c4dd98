namespace Grass.Core.Backup;

/// <summary>
/// Configuration for background shard rebalancing.
/// </summary>
public class RebalanceConfig
{
    /// <summary>
    /// Default threshold — repair kicks in when healthy shards drop below this.
    /// Default 13/16 (81.25% health) means up to 3 peers can go offline before repair triggers.
    /// </summary>
    public int RepairThreshold { get; set; } = 13;

    /// <summary>
    /// Default grace period — how long to wait for a silently-dropped peer to come back
    /// before triggering repair.
    /// </summary>
    public TimeSpan GracePeriod { get; set; } = TimeSpan.FromHours(24);

    /// <summary>
    /// Default check interval — how often the background service runs.
    /// </summary>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Maximum number of files to repair per cycle (rate limiting).
    /// </summary>
    public int BatchSize { get; set; } = 50;

    /// <summary>
    /// Target shard count — always 16 (8 data + 8 parity).
    /// </summary>
    public int TargetShardCount => ErasureCoding.TotalShards;

    /// <summary>
    /// Minimum shards needed to reconstruct the file (erasure coding guarantee).
    /// </summary>
    public int MinShardsForReconstruction => ErasureCoding.DataShards;

    /// <summary>
    /// Maximum retry attempts per peer before giving up.
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Base delay for exponential backoff. Actual delay = base * 3^attempt.
    /// </summary>
    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Load config from environment variables with sensible defaults.
    /// </summary>
    public static RebalanceConfig FromEnvironment()
    {
        // Unset or unparsable variables keep their defaults; retry attempts and the base delay
        // cannot be set this way.
        var config = new RebalanceConfig();

        // Values are not range-checked, so zero or negative numbers are taken as they are.
        if (int.TryParse(Environment.GetEnvironmentVariable("GRASS_REPAIR_THRESHOLD"), out var threshold))
            config.RepairThreshold = threshold;

        if (int.TryParse(Environment.GetEnvironmentVariable("GRASS_GRACE_PERIOD_HOURS"), out var gracePeriodHours))
            config.GracePeriod = TimeSpan.FromHours(gracePeriodHours);

        if (int.TryParse(Environment.GetEnvironmentVariable("GRASS_REBALANCE_INTERVAL_MINUTES"), out var intervalMinutes))
            config.CheckInterval = TimeSpan.FromMinutes(intervalMinutes);

        if (int.TryParse(Environment.GetEnvironmentVariable("GRASS_REBALANCE_BATCH_SIZE"), out var batchSize))
            config.BatchSize = batchSize;

        return config;
    }
}
