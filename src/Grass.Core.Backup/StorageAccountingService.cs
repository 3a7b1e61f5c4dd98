namespace Grass.Core.Backup;

/// <summary>
/// The storage exchange's rules: a user who offers at least three times the backup space they
/// consume stores for free, and offered space beyond three times their own files can earn.
/// </summary>
public class StorageAccountingService
{
    public const int FreeTierRatio = 3;

    /// <summary>Dollars paid per GB of earnable capacity a month when all of it is used.</summary>
    public const decimal MonthlyRatePerGb = 0.004m;

    private const double BytesPerGb = 1024.0 * 1024 * 1024;

    public StorageTierStatus CalculateTierStatus(long offeredBytes, long consumedBytes)
    {
        var free = offeredBytes >= FreeTierRatio * consumedBytes;
        var ratio = consumedBytes > 0 ? Math.Round((double)offeredBytes / consumedBytes, 1) : 0;
        return new StorageTierStatus
        {
            Tier = free ? StorageTier.Free : StorageTier.Paid,
            ContributionRatio = ratio,
            Message = free
                ? $"Free tier: you offer at least {FreeTierRatio}x the storage you use"
                : $"Paid tier: offer {(FreeTierRatio * consumedBytes - offeredBytes) / BytesPerGb:F1} GB more to reach the free tier",
        };
    }

    public StorageEarnings CalculateMaxEarnings(long offeredBytes, long localFilesBytes)
    {
        var earnableGb = Math.Max(0, offeredBytes - FreeTierRatio * localFilesBytes) / BytesPerGb;
        return new StorageEarnings
        {
            EarnableGb = earnableGb,
            MonthlyAt100Percent = (decimal)earnableGb * MonthlyRatePerGb,
        };
    }
}

public enum StorageTier
{
    Free,
    Paid,
}

public class StorageTierStatus
{
    public StorageTier Tier { get; init; }

    /// <summary>Offered over consumed, to one decimal; 0 while nothing is consumed.</summary>
    public double ContributionRatio { get; init; }
    public required string Message { get; init; }
}

public class StorageEarnings
{
    public double EarnableGb { get; init; }
    public decimal MonthlyAt100Percent { get; init; }
}
