using ZstdSharp;

namespace Grass.Core.Backup;

/// <summary>
/// Zstd compression for file data before encryption and erasure coding.
/// </summary>
public static class FileCompression
{
    private const int DefaultCompressionLevel = 3;

    /// <summary>
    /// Compress data using Zstd at the specified level (1=fast, 22=max, 3=default).
    /// </summary>
    public static byte[] Compress(byte[] data, int level = DefaultCompressionLevel)
    {
        using var compressor = new Compressor(level);
        // The output is a single Zstd frame holding the whole input.
        var result = compressor.Wrap(data);
        return result.ToArray();
    }

    /// <summary>
    /// Decompress Zstd-compressed data.
    /// </summary>
    public static byte[] Decompress(byte[] compressed)
    {
        using var decompressor = new Decompressor();
        // The size cap is int.MaxValue, so the output is bounded only by what a byte array can
        // hold.
        var result = decompressor.Unwrap(compressed, maxDecompressedSize: int.MaxValue);
        return result.ToArray();
    }
}
