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
