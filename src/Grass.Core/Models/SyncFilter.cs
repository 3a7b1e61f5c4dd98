namespace Grass.Core.Models;

/// <summary>A user pattern that keeps matching paths out of sync.</summary>
public class SyncFilter
{
    public long Id { get; init; }
    public required string Pattern { get; init; }
    public SyncFilterType FilterType { get; init; }
    public bool Enabled { get; init; }
    public DateTime CreatedAt { get; init; }
}

/// <summary>Stored by name, so values may be added without breaking existing rows.</summary>
public enum SyncFilterType
{
    Exclude,
}
