namespace Grass.Core.Interfaces;

/// <summary>How far a file transfer has come, for the tray's progress text.</summary>
public class TransferProgress
{
    public required string FilePath { get; init; }
    public long BytesTransferred { get; init; }
    public long TotalSize { get; init; }
}
