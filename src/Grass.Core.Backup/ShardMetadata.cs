using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace Grass.Core.Backup;

/// <summary>
/// The self-describing header in front of every shard: enough to decode and decrypt the file from
/// any surviving shards, with no other record.
/// </summary>
public class ShardMetadata
{
    public required string RelativePath { get; init; }
    public required string FileHash { get; init; }
    public long OriginalSize { get; init; }
    public long CompressedSize { get; init; }
    public long EncryptedSize { get; init; }
    public int ShardIndex { get; init; }
    public int TotalShards { get; init; }

    /// <summary>Length of the erasure-coded payload, header left out.</summary>
    public int ShardSize { get; init; }
    public long Version { get; init; }
    public required string PeerId { get; init; }
    public DateTime CreatedUtc { get; init; }

    /// <summary>A 4-byte little-endian header length, the header as UTF-8 JSON, then the payload.</summary>
    public static byte[] PrependToShard(ShardMetadata meta, byte[] payload)
    {
        var header = JsonSerializer.SerializeToUtf8Bytes(meta);
        var shard = new byte[4 + header.Length + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(shard, header.Length);
        header.CopyTo(shard, 4);
        payload.CopyTo(shard, 4 + header.Length);
        return shard;
    }

    public static (ShardMetadata meta, byte[] payload) ExtractFromShard(byte[] shard)
    {
        var headerLength = shard.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(shard) : -1;
        if (headerLength < 0 || headerLength > shard.Length - 4)
            throw new InvalidDataException("Shard is too short for its metadata header");
        var meta = JsonSerializer.Deserialize<ShardMetadata>(Encoding.UTF8.GetString(shard, 4, headerLength))
            ?? throw new InvalidDataException("Shard metadata header is empty");
        return (meta, shard[(4 + headerLength)..]);
    }
}
