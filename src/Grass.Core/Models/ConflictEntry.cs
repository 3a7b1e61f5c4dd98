namespace Grass.Core.Models;

/// <summary>
/// A conflict recorded when local and remote edits were concurrent; the versions hold the two
/// contents' SHA-256 hashes.
/// </summary>
public class ConflictEntry
{
    public int Id { get; init; }
    public required string FilePath { get; init; }
    public required string LocalVersion { get; init; }
    public required string RemoteVersion { get; init; }
    public required string RemotePeerId { get; init; }
    public bool Resolved { get; init; }
    public DateTime CreatedAt { get; init; }
}
