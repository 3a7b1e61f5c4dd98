namespace Grass.Core.Models;

/// <summary>A shared folder; Status is pending, accepted, declined or revoked.</summary>
public class ShareRecord
{
    public required string ShareId { get; init; }
    public required string FolderPath { get; init; }
    public required string SharedBy { get; init; }
    public required string SharedWith { get; init; }
    public required string Status { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? AcceptedAt { get; init; }
}
