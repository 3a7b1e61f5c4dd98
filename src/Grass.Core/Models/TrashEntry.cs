namespace Grass.Core.Models;

/// <summary>A deleted file kept in the trash folder until it expires or is restored.</summary>
public class TrashEntry
{
    public long Id { get; init; }

    /// <summary>Path relative to the sync root, where a restore puts it back.</summary>
    public required string Path { get; init; }
    public required string Sha256 { get; init; }

    /// <summary>Full path of the kept copy in the trash folder.</summary>
    public required string StoredAt { get; init; }
    public DateTime DeletedAt { get; init; }
    public long FileSize { get; init; }

    /// <summary>The peer whose delete removed it; null for a local delete.</summary>
    public string? DeletedByPeer { get; init; }
}
