namespace Grass.Core.Models;

/// <summary>A contact as cached in the local database.</summary>
public class ContactRecord
{
    public required string ContactId { get; init; }
    public required string FirstName { get; init; }
    public required string LastName { get; init; }
    public required string Email { get; init; }

    /// <summary>Null until the contact is known to be a registered user.</summary>
    public string? UserId { get; init; }
    public required string Status { get; init; }
}
