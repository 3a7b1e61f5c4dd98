/*
 * Tests the backup pipeline end to end. A file is turned into sixteen shards under a random master
 * key and restored from several sets of eight. Restore must then fail with a different key or with
 * only seven shards. A separate test drives the erasure coder directly: it decodes random bytes
 * from the odd-indexed half and shows that flipping one bit in a shard makes parity verification
 * fail.
 */
using System.Security.Cryptography;
using Grass.Core.Backup;

namespace Grass.Tests;

public class BackupPipelineTests
{
    /// <summary>
    /// One random 32-byte key, shared by every test in the class and new on each run.
    /// </summary>
    private static readonly byte[] MasterKey = RandomNumberGenerator.GetBytes(32);

    private static byte[] SampleFile()
    {
        // Half random, half repeated, so that compression does something and shards differ.
        var data = new byte[20_000];
        // Only the first 10,000 bytes are filled, so the second 10,000 stay zero.
        RandomNumberGenerator.Fill(data.AsSpan(0, 10_000));
        return data;
    }

    [Fact]
    public void BackupRestoresFromAnyEightOfItsSixteenShards()
    {
        var file = SampleFile();
        var backup = BackupPipeline.CreateBackup(file, MasterKey, "docs/a.txt", 3, "peer-a");

        Assert.Equal(16, backup.Shards.Length);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant(), backup.FileHash);
        // Three sets of eight: the first half, the second half, and odd low indices mixed with
        // even high ones.
        int[][] kept = [[0, 1, 2, 3, 4, 5, 6, 7], [8, 9, 10, 11, 12, 13, 14, 15], [1, 3, 5, 7, 8, 10, 12, 14]];
        foreach (var indices in kept)
        {
            // Missing shards are null entries in a 16-slot array, so each kept shard stays at its
            // own index.
            var shards = new byte[]?[16];
            foreach (var i in indices) shards[i] = backup.Shards[i];
            Assert.Equal(file, BackupPipeline.RestoreBackup(shards, MasterKey));
        }
    }

    [Fact]
    public void RestoreRefusesWrongMasterKeyAndTooFewShards()
    {
        var backup = BackupPipeline.CreateBackup(SampleFile(), MasterKey, "a.txt", 1, "peer-a");

        Assert.ThrowsAny<CryptographicException>(() =>
            BackupPipeline.RestoreBackup(backup.Shards, RandomNumberGenerator.GetBytes(32)));

        // Keeps indices 0 to 6 and nulls the other nine, one shard short of the eight needed.
        var seven = backup.Shards.Select((s, i) => i < 7 ? s : null).ToArray();
        Assert.Throws<InvalidOperationException>(() => BackupPipeline.RestoreBackup(seven, MasterKey));
    }

    [Fact]
    public void ErasureCodingDecodesAndVerifiesParity()
    {
        var data = RandomNumberGenerator.GetBytes(1001);
        var shards = ErasureCoding.Encode(data);
        Assert.True(ErasureCoding.VerifyParity(shards));

        // Copies the odd-indexed shards and nulls the even ones, leaving eight of sixteen; Decode
        // is also given the original length of 1001.
        var partial = shards.Select((s, i) => i % 2 == 0 ? null : (byte[]?)s.ToArray()).ToArray();
        Assert.Equal(data, ErasureCoding.Decode(partial, data.Length));

        // Flips one bit of byte 5 in shard 12, which parity must then reject.
        shards[12][5] ^= 0x40;
        Assert.False(ErasureCoding.VerifyParity(shards));
    }
}
