using System.Security.Cryptography;

namespace Grass.Core.Backup;

/// <summary>
/// Full encryption + compression + erasure coding + shard metadata pipeline.
/// </summary>
public static class BackupPipeline
{
    /// <summary>
    /// Result of the full backup pipeline: 16 shards with metadata.
    /// </summary>
    public class BackupResult
    {
        /// <summary>
        /// Each shard carries its metadata header in front of the erasure-coded bytes.
        /// </summary>
        public required byte[][] Shards { get; init; }
        public required ShardMetadata Metadata { get; init; }
        public required string FileHash { get; init; }
        /// <summary>
        /// The hashes cover each full shard, header included, in the same order as Shards.
        /// </summary>
        public required string[] ShardHashes { get; init; }
    }

    /// <summary>
    /// Create backup shards from raw file data.
    /// Pipeline: compress → encrypt → erasure encode → prepend shard metadata.
    /// </summary>
    public static BackupResult CreateBackup(
        byte[] fileData,
        byte[] masterKey,
        string relativePath,
        long version,
        string peerId)
    {
        // Compute file hash of original data
        var fileHash = Convert.ToHexString(SHA256.HashData(fileData)).ToLowerInvariant();

        // Compress
        var compressed = FileCompression.Compress(fileData);

        // Derive per-file key and encrypt
        var fileKey = FileEncryption.DeriveFileKey(masterKey, relativePath);
        // The key comes from the path, so restoring needs the same master key and the exact
        // relative path recorded in the metadata.
        var encrypted = FileEncryption.Encrypt(compressed, fileKey);

        // Erasure code
        var shards = ErasureCoding.Encode(encrypted);

        // Build shards with metadata
        var signedShards = new byte[shards.Length][];
        for (var i = 0; i < shards.Length; i++)
        {
            var meta = new ShardMetadata
            {
                RelativePath = relativePath,
                FileHash = fileHash,
                OriginalSize = fileData.Length,
                CompressedSize = compressed.Length,
                EncryptedSize = encrypted.Length,
                ShardIndex = i,
                TotalShards = ErasureCoding.TotalShards,
                ShardSize = shards[i].Length,
                Version = version,
                PeerId = peerId,
                CreatedUtc = DateTime.UtcNow,
            };

            // Every shard carries a full copy of the metadata, so any one surviving shard is
            // enough to learn the sizes and path needed to decode.
            signedShards[i] = ShardMetadata.PrependToShard(meta, shards[i]);
        }

        // Compute hashes
        var shardHashes = new string[signedShards.Length];
        for (var i = 0; i < signedShards.Length; i++)
            shardHashes[i] = Convert.ToHexString(SHA256.HashData(signedShards[i])).ToLowerInvariant();

        // Extract metadata from the first shard for the result
        var (firstMeta, _) = ShardMetadata.ExtractFromShard(signedShards[0]);

        // Metadata is read back from shard 0 so the result matches exactly what was written into
        // the shards.
        return new BackupResult
        {
            Shards = signedShards,
            Metadata = firstMeta,
            FileHash = fileHash,
            ShardHashes = shardHashes,
        };
    }

    /// <summary>
    /// Restore a file from backup shards.
    /// Pipeline: extract shards → erasure decode → decrypt → decompress → verify hash.
    /// </summary>
    public static byte[] RestoreBackup(byte[]?[] shards, byte[] masterKey)
    {
        // The array is indexed by shard number, so it needs all sixteen slots with null for the
        // missing ones.
        if (shards.Length != ErasureCoding.TotalShards)
            throw new ArgumentException($"Expected {ErasureCoding.TotalShards} shards");

        // Extract metadata from the first available shard
        ShardMetadata? metadata = null;
        var rawShards = new byte[ErasureCoding.TotalShards][];

        for (var i = 0; i < ErasureCoding.TotalShards; i++)
        {
            if (shards[i] == null) continue;

            // Only the first shard's metadata is used, so the headers of the other shards are not
            // compared with it.
            var (meta, data) = ShardMetadata.ExtractFromShard(shards[i]!);
            if (metadata == null)
                metadata = meta;

            rawShards[i] = data;
        }

        if (metadata == null)
            throw new InvalidOperationException("No shards available to extract metadata");

        // Erasure decode
        var encrypted = ErasureCoding.Decode(rawShards, (int)metadata.EncryptedSize);

        // Derive file key and decrypt
        var fileKey = FileEncryption.DeriveFileKey(masterKey, metadata.RelativePath);
        // The GCM tag is checked before decompressing, so a wrong key or corrupted shards throw
        // here.
        var compressed = FileEncryption.Decrypt(encrypted, fileKey);

        // Decompress
        var fileData = FileCompression.Decompress(compressed);

        // Verify hash
        var actualHash = Convert.ToHexString(SHA256.HashData(fileData)).ToLowerInvariant();
        // The final check compares against the hash of the uncompressed original file.
        if (actualHash != metadata.FileHash)
            throw new InvalidOperationException(
                $"Hash mismatch after restore: expected {metadata.FileHash}, got {actualHash}");

        return fileData;
    }
}
