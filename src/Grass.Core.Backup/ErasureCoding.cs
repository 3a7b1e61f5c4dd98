using ReedSolomon.NET;

namespace Grass.Core.Backup;

/// <summary>
/// Reed-Solomon erasure coding using NuGet library.
/// 8 data + 8 parity shards = 16 total. Can reconstruct from any 8 surviving shards.
/// </summary>
public static class ErasureCoding
{
    public const int DataShards = 8;
    public const int ParityShards = 8;
    public const int TotalShards = DataShards + ParityShards;

    /// <summary>
    /// Encode data into 16 shards (8 data + 8 parity).
    /// Each shard is (dataLength / 8) rounded up bytes.
    /// </summary>
    public static byte[][] Encode(byte[] data)
    {
        // Pad data so it divides evenly into DataShards
        var shardSize = (data.Length + DataShards - 1) / DataShards;
        // Empty input still gives one-byte shards, because the codec needs a nonzero shard size.
        if (shardSize == 0) shardSize = 1;

        var shards = new byte[TotalShards][];
        for (var i = 0; i < TotalShards; i++)
            shards[i] = new byte[shardSize];

        // Split data into data shards
        for (var i = 0; i < DataShards; i++)
        {
            var offset = i * shardSize;
            // The last data shards may be partly or wholly padding; for example, 10 bytes give
            // 2-byte shards, shard 4 holds the final 2 bytes and shards 5 to 7 are zeros.
            var length = Math.Min(shardSize, data.Length - offset);
            if (length > 0)
                Buffer.BlockCopy(data, offset, shards[i], 0, length);
        }

        // Encode parity shards using NuGet library (in-place)
        var reedSolomon = ReedSolomon.NET.ReedSolomon.Create(DataShards, ParityShards);
        reedSolomon.EncodeParity(shards, 0, shardSize);

        return shards;
    }

    /// <summary>
    /// Decode data from shards. Requires at least DataShards (8) non-null shards.
    /// </summary>
    public static byte[] Decode(byte[]?[] shards, int originalDataLength)
    {
        if (shards.Length != TotalShards)
            throw new ArgumentException($"Expected {TotalShards} shards, got {shards.Length}");

        // Count available shards and find shard size
        var available = 0;
        var shardSize = 0;
        var presence = new bool[TotalShards];

        for (var i = 0; i < TotalShards; i++)
        {
            if (shards[i] != null)
            {
                // Every present shard must be the same size, and the size is taken from the first
                // one found.
                if (available > 0 && shards[i]!.Length != shardSize)
                    throw new ArgumentException("All shards must have the same size");
                available++;
                presence[i] = true;
                shardSize = shards[i]!.Length;
            }
        }

        if (available < DataShards)
            throw new InvalidOperationException(
                $"Need at least {DataShards} shards to reconstruct, only {available} available");

        // The length has to come from the metadata because padding cannot be told apart from data;
        // it may not exceed 8 shards' worth.
        if (originalDataLength < 0 || originalDataLength > (long)shardSize * DataShards)
            throw new ArgumentOutOfRangeException(nameof(originalDataLength),
                $"Data length {originalDataLength} does not fit in {DataShards} shards of {shardSize} bytes");

        // Fill in missing shards with zeros for the library
        var workingShards = new byte[TotalShards][];
        for (var i = 0; i < TotalShards; i++)
        {
            // The placeholder contents do not matter, because presence tells the codec which
            // shards to rebuild.
            workingShards[i] = shards[i] ?? new byte[shardSize];
        }

        // Decode using NuGet library
        var reedSolomon = ReedSolomon.NET.ReedSolomon.Create(DataShards, ParityShards);
        reedSolomon.DecodeMissing(workingShards, presence, 0, shardSize);

        // Reconstruct original data from data shards
        var result = new byte[originalDataLength];
        for (var i = 0; i < DataShards; i++)
        {
            var offset = i * shardSize;
            var length = Math.Min(shardSize, originalDataLength - offset);
            if (length > 0)
                Buffer.BlockCopy(workingShards[i], 0, result, offset, length);
        }

        return result;
    }

    /// <summary>
    /// Verify parity shards match data shards.
    /// </summary>
    public static bool VerifyParity(byte[][] shards)
    {
        if (shards.Length != TotalShards) return false;

        // This assumes every shard is as long as shard 0.
        var shardSize = shards[0].Length;
        var reedSolomon = ReedSolomon.NET.ReedSolomon.Create(DataShards, ParityShards);
        return reedSolomon.IsParityCorrect(shards, 0, shardSize);
    }
}
