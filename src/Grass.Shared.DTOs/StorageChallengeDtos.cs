/*
 * Two immutable records identify a shard by file hash and index, adding a peer ID or a size.
 */
namespace Grass.Shared.DTOs;

public record StaleShardEntry(string FileHash, int ShardIndex, string PeerId);

public record EvictedShardEntry(string FileHash, int ShardIndex, int ShardSize);
