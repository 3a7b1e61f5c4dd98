using Grass.Core.Models;

namespace Grass.Core.Sync;

/// <summary>
/// Captures a file's times and attributes, which copying contents alone would lose.
/// </summary>
public static class MetadataPreserver
{
    public static FileMetadataInfo CaptureMetadata(string fullPath)
    {
        var info = new FileInfo(fullPath);
        return new FileMetadataInfo
        {
            CreationTimeUtc = info.CreationTimeUtc,
            LastWriteTimeUtc = info.LastWriteTimeUtc,
            FileAttributes = info.Attributes,
        };
    }
}
