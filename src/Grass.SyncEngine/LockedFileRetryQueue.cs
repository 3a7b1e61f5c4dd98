namespace Grass.SyncEngine;

internal enum LockedFileOperation
{
    Delete,
    AcceptVersion,
    DirectoryDelete,
}

/// <summary>
/// One entry per pending retry on a locked file; RetryCount and NextRetryUtc are mutable so the
/// same item can be rescheduled in place.
/// </summary>
internal class LockedFileRetryItem
{
    public required string FilePath { get; init; }
    public required LockedFileOperation Operation { get; init; }
    public required string PeerId { get; init; }
    public string? Sha256 { get; init; }
    public string? VersionVector { get; init; }
    public int RetryCount { get; set; }
    public DateTime NextRetryUtc { get; set; }
}

/// <summary>
/// Remote operations that met a file another program holds open, kept until the file is free. An
/// item waits longer after each failed try and is dropped after MaxRetries.
/// </summary>
internal class LockedFileRetryQueue
{
    private const int MaxRetries = 10;
    private static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(2);
    private readonly Dictionary<string, LockedFileRetryItem> _items = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>A newer operation on the same file replaces the waiting one.</summary>
    public void Enqueue(LockedFileRetryItem item)
    {
        item.NextRetryUtc = DateTime.UtcNow + BaseDelay;
        lock (_lock) _items[item.FilePath] = item;
    }

    public List<LockedFileRetryItem> TakeDue()
    {
        lock (_lock)
        {
            var due = _items.Values.Where(i => i.NextRetryUtc <= DateTime.UtcNow).ToList();
            foreach (var item in due) _items.Remove(item.FilePath);
            return due;
        }
    }

    /// <summary>False when the item has used up its tries and is dropped.</summary>
    public bool Reschedule(LockedFileRetryItem item)
    {
        if (++item.RetryCount >= MaxRetries) return false;
        item.NextRetryUtc = DateTime.UtcNow + BaseDelay * Math.Pow(2, item.RetryCount);
        lock (_lock) _items.TryAdd(item.FilePath, item);
        return true;
    }
}
