/*
 * Checks the backup rules that need no network. These are a circuit breaker moving from closed to
 * open to half-open and back, and a registry that keeps a separate breaker for each peer id. They
 * also cover rebalance settings read from environment variables, with defaults kept for
 * unparseable values, and storage accounting that sets tier and earnings from offered against
 * consumed bytes. The breaker test uses real delays, sleeping 300 ms past a 200 ms cooldown.
 */
using Grass.Core.Backup;

namespace Grass.Tests;

public class BackupRulesTests
{
    [Fact]
    public async Task CircuitOpensAtThresholdHalfOpensAfterCooldownAndClosesOnSuccess()
    {
        // With a threshold of 2, the first failure leaves the breaker closed and the second opens
        // it and blocks requests.
        var breaker = new CircuitBreaker(failureThreshold: 2, cooldownPeriod: TimeSpan.FromMilliseconds(200));
        breaker.RecordFailure();
        Assert.Equal(CircuitState.Closed, breaker.State);
        breaker.RecordFailure();
        Assert.False(breaker.AllowRequest);

        await Task.Delay(300);
        Assert.Equal(CircuitState.HalfOpen, breaker.State);
        // A failure while half-open reopens the breaker at once.
        breaker.RecordFailure();
        Assert.Equal(CircuitState.Open, breaker.State);

        await Task.Delay(300);
        Assert.True(breaker.AllowRequest);
        breaker.RecordSuccess();
        // A success after the cooldown closes the breaker and resets the failure count to zero.
        Assert.Equal((CircuitState.Closed, 0), (breaker.State, breaker.ConsecutiveFailures));
    }

    [Fact]
    public void RegistryKeepsOneBreakerPerPeer()
    {
        var registry = new PeerCircuitBreakerRegistry(failureThreshold: 1);
        registry.RecordFailure("a");

        Assert.False(registry.AllowRequest("a"));
        // Peer b has no recorded failures, so a's open breaker does not affect it; removing a
        // discards its breaker and its state.
        Assert.True(registry.AllowRequest("b"));
        registry.Remove("a");
        Assert.True(registry.AllowRequest("a"));
    }

    [Fact]
    public void RebalanceConfigReadsTheEnvironmentAndKeepsDefaultsForBadValues()
    {
        Environment.SetEnvironmentVariable("GRASS_REPAIR_THRESHOLD", "10");
        Environment.SetEnvironmentVariable("GRASS_REBALANCE_INTERVAL_MINUTES", "5");
        // The unparseable batch size keeps its default of 50, and the unset grace period stays at
        // 24 hours.
        Environment.SetEnvironmentVariable("GRASS_REBALANCE_BATCH_SIZE", "many");
        try
        {
            var config = RebalanceConfig.FromEnvironment();
            Assert.Equal((10, TimeSpan.FromMinutes(5), 50, TimeSpan.FromHours(24)),
                (config.RepairThreshold, config.CheckInterval, config.BatchSize, config.GracePeriod));
        }
        finally
        {
            // Clears the variables even when an assertion fails, since environment variables are
            // process-wide and would leak into other tests.
            foreach (var name in new[] { "GRASS_REPAIR_THRESHOLD", "GRASS_REBALANCE_INTERVAL_MINUTES", "GRASS_REBALANCE_BATCH_SIZE" })
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public void FreeTierNeedsThreeTimesTheConsumedStorage()
    {
        var accounting = new StorageAccountingService();
        const long gb = 1L << 30;

        // 30 GB offered for 10 GB consumed is a ratio of 3.0 and the free tier; 25 against 10 is
        // 2.5 and paid, with a message containing 5.0 GB, the gap between 25 and three times 10.
        var free = accounting.CalculateTierStatus(30 * gb, 10 * gb);
        Assert.Equal((StorageTier.Free, 3.0), (free.Tier, free.ContributionRatio));
        var paid = accounting.CalculateTierStatus(25 * gb, 10 * gb);
        Assert.Equal((StorageTier.Paid, 2.5), (paid.Tier, paid.ContributionRatio));
        Assert.Contains("5.0 GB", paid.Message);
        // Nothing offered and nothing consumed still counts as free.
        Assert.Equal(StorageTier.Free, accounting.CalculateTierStatus(0, 0).Tier);
    }

    [Fact]
    public void EarningsCountOnlyTheOfferAboveThreeTimesLocalFiles()
    {
        var accounting = new StorageAccountingService();
        const long gb = 1L << 30;

        // 100 GB offered minus three times 20 GB of local files leaves 40 GB earnable; 50 GB
        // offered falls short of the 60 GB mark and gives zero rather than a negative amount.
        var earnings = accounting.CalculateMaxEarnings(100 * gb, 20 * gb);
        Assert.Equal(40.0, earnings.EarnableGb);
        Assert.Equal(40 * StorageAccountingService.MonthlyRatePerGb, earnings.MonthlyAt100Percent);
        Assert.Equal(0.0, accounting.CalculateMaxEarnings(50 * gb, 20 * gb).EarnableGb);
    }
}
