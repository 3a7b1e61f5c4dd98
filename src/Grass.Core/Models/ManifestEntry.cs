namespace Grass.Core.Models;

/// <summary>
/// One row of the sync manifest: the state of a file that peers compare to decide who is newer.
/// </summary>
public class ManifestEntry
{
    /// <summary>Path relative to the sync root.</summary>
    public required string FilePath { get; init; }
    public required string Sha256Hash { get; init; }

    /// <summary>JSON object text {"peerId": counter}; "{}" is empty.</summary>
    public required string VersionVector { get; init; }
    public DateTime LastModifiedUtc { get; init; }
    public long FileSize { get; init; }
    public FileMetadataInfo? Metadata { get; init; }
}

/// <summary>
/// File-system metadata kept beside contents, so that a restored or synced file keeps its times and
/// attributes.
/// </summary>
public class FileMetadataInfo
{
    public DateTime CreationTimeUtc { get; init; }
    public DateTime LastWriteTimeUtc { get; init; }
    public FileAttributes FileAttributes { get; init; }
}
