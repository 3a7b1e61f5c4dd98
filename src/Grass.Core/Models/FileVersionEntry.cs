namespace Grass.Core.Models;

/// <summary>An earlier content of a file, kept in the history folder.</summary>
public class FileVersionEntry
{
    public long Id { get; init; }
    public required string Path { get; init; }
    public required string Sha256 { get; init; }
    public required string VersionVector { get; init; }

    /// <summary>Full path of the kept copy.</summary>
    public required string StoredAt { get; init; }
    public DateTime CreatedAt { get; init; }
    public long FileSize { get; init; }

    /// <summary>FileMetadataInfo as JSON, from MetadataPreserver.</summary>
    public string? MetadataJson { get; init; }
}
